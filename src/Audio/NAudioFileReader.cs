/*
 * Decodes an audio file into one interleaved float array at a requested sample rate, resampling
 * when the file's rate differs. Read sizes a buffer from the file's duration. ReadToEnd then reads
 * whole frames until the source returns nothing, growing the array as needed and finally trimming
 * it.
 */
namespace StageMaster.Audio;

using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// NAudio による実装。
/// <list type="bullet">
/// <item>ファイルは <see cref="AudioFileReader"/> で float サンプルとして読む。</item>
/// <item>サンプルレートが目標と異なる場合は <see cref="WdlResamplingSampleProvider"/>
/// でリサンプルする (waveform-editor-parity.md §3.4)。</item>
/// </list>
/// </summary>
public sealed class NAudioFileReader : IAudioFileReader
{
    public AudioFileData Read(string path, double targetSampleRate)
    {
        if (!File.Exists(path))
        {
            // A missing path is reported as EngineException with FileReadFailed rather than as a
            // reader exception.
            throw new EngineException(EngineErrorKind.FileReadFailed, $"ファイルが見つかりません: {path}");
        }

        using var file = new AudioFileReader(path);
        var channels = file.WaveFormat.Channels;
        // The requested rate is rounded to an integer, e.g. 44100.4 becomes 44100, and the
        // returned data reports that rounded rate.
        var rate = (int)Math.Round(targetSampleRate);
        ISampleProvider source = file;
        if (file.WaveFormat.SampleRate != rate)
        {
            source = new WdlResamplingSampleProvider(file, rate);
        }

        var estimated = EstimateSampleCount(file, rate, channels);
        var samples = ReadToEnd(source, estimated, channels);
        return new AudioFileData(samples, channels, rate);
    }

    private static int EstimateSampleCount(AudioFileReader file, int targetSampleRate, int channels)
    {
        // Duration times target rate plus 1024 frames of slack, clamped to the int range; e.g. 2 s
        // of stereo at 48 kHz gives 192000 + 2048 samples.
        var frames = (long)Math.Ceiling(file.TotalTime.TotalSeconds * targetSampleRate);
        var total = frames * channels + channels * 1024;
        return (int)Math.Clamp(total, 0L, int.MaxValue);
    }

    private static float[] ReadToEnd(ISampleProvider source, int estimatedSamples, int channels)
    {
        // The initial length is rounded down to whole frames, with a floor of 1024 frames.
        var buffer = new float[Math.Max(AlignDown(estimatedSamples, channels), channels * 1024)];
        var filled = 0;
        while (true)
        {
            if (buffer.Length - filled < channels)
            {
                // When less than one frame of room remains, the array grows by about a quarter
                // plus 1024 frames, and the added length stays a multiple of the channel count.
                Array.Resize(ref buffer, buffer.Length + AlignDown(buffer.Length / 4, channels) + channels * 1024);
            }

            // Each request is rounded down to whole frames.
            var request = AlignDown(buffer.Length - filled, channels);
            var got = source.Read(buffer.AsSpan(filled, request));
            if (got <= 0)
            {
                break;
            }

            filled += got;
        }

        if (filled != buffer.Length)
        {
            // Trims unused capacity so the array length equals the samples actually read.
            Array.Resize(ref buffer, filled);
        }

        return buffer;
    }

    private static int AlignDown(int value, int multiple) =>
        multiple > 0 ? value / multiple * multiple : value;
}
