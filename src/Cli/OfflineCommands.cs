/*
 * Cuts a time range of audio out of a media file into a WAV, and renders a JSON mix spec to a WAV.
 * ExtractAudio and Mixdown read the command arguments and call ExtractAudioRange or RunMixdown to
 * do the work. On success they print a one-line JSON summary to stdout and return 0. Any exception
 * is turned into an "error: …" line on stderr by Fail and exit code 1. RunMixdown takes the file
 * reader and the channel probe as parameters, so it can run without real files, and MixTracks
 * converts the spec into TrackMixdown inputs.
 */
using System.Text.Json;
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Server;

namespace StageMaster.Cli;

public static class OfflineCommands
{
    /// <summary>
    /// Names are matched case-insensitively, so JSON keys such as "output" or "bitDepth" bind to
    /// these Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>mux 済み素材から指定区間の音声だけを WAV へ切り出す</summary>
    public static int ExtractAudio(string[] args)
    {
        try
        {
            // args[0] is the command flag itself, so the video is args[1]. The bounds parse with
            // the invariant culture, so "1.5" works in any locale.
            if (args.Length < 5
                || !double.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var from)
                || !double.TryParse(args[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var to))
            {
                return Fail("usage: --extract-audio <video> <from> <to> <out.wav>");
            }
            var seconds = ExtractAudioRange(args[1], from, to, args[4]);
            Console.WriteLine(JsonSerializer.Serialize(new { duration = seconds }));
            return 0;
        }
        catch (Exception ex) { return Fail(ex.Message); }
    }

    public static double ExtractAudioRange(string input, double from, double to, string output)
    {
        if (!File.Exists(input))
        {
            throw new EngineException(EngineErrorKind.FileReadFailed, $"file not found: {input}");
        }
        // Written as !(to > from) so that a NaN in either bound is rejected, as well as to <=
        // from.
        if (from < 0 || !(to > from))
        {
            throw new EngineException(EngineErrorKind.InOutReversed, "invalid range");
        }
        using var reader = new MediaFoundationReader(input); // 再生と同じく MF で映像入り素材から抜く
        var sr = reader.WaveFormat.SampleRate;
        var ch = reader.WaveFormat.Channels;
        var provider = reader.ToSampleProvider();
        // Seconds become frame indices by rounding, e.g. from = 1.5 at 48000 Hz gives frame 72000.
        var startFrame = (long)Math.Round(from * sr);
        var endFrame = (long)Math.Round(to * sr);
        var chunks = new List<float[]>();
        long pos = 0, outFrames = 0;
        // The scratch buffer holds one second of interleaved samples, sr × ch floats.
        var buf = new float[sr * ch];
        // Decoding starts at the beginning of the file; frames before startFrame are read and
        // dropped.
        while (pos < endFrame)
        {
            // Reads at most one second or the frames left up to endFrame, whichever is smaller,
            // times ch so only whole frames are requested. For example, 1000 frames left in stereo
            // asks for 2000 samples.
            var need = (int)Math.Min(buf.Length / ch, endFrame - pos) * ch;
            var got = provider.Read(buf.AsSpan(0, need));
            // If the stream ends before endFrame, the loop stops early; the output and the
            // returned duration then cover only the frames actually read.
            if (got <= 0)
            {
                break;
            }
            var frames = got / ch;
            // lo is the number of frames in this chunk that lie before startFrame. With pos =
            // 48000, startFrame = 72000 and 48000 frames read, lo = 24000 and the last 24000
            // frames are kept. If the whole chunk lies before the start, lo = frames and nothing
            // is kept.
            var lo = (int)Math.Clamp(startFrame - pos, 0, frames);
            if (frames > lo)
            {
                var part = new float[(frames - lo) * ch];
                Array.Copy(buf, lo * ch, part, 0, part.Length);
                chunks.Add(part);
                outFrames += frames - lo;
            }
            pos += frames;
        }
        // A range that lies entirely past the end of the media leaves zero frames and is reported
        // as an error.
        if (outFrames == 0)
        {
            throw new EngineException(EngineErrorKind.InOutReversed, "empty range (no audio in the given range)");
        }
        var samples = new float[outFrames * ch];
        var dst = 0;
        foreach (var part in chunks)
        {
            part.CopyTo(samples, dst);
            dst += part.Length;
        }
        // Written as 16-bit at the source's own sample rate and channel count.
        WavWriter.Write(output, samples, ch, (int)outFrames, sr, 16);
        return outFrames / (double)sr;
    }

    public static int Mixdown(string[] args)
    {
        try
        {
            if (args.Length < 2)
            {
                return Fail("usage: --mixdown <spec.json>");
            }
            // A document that deserializes to null, such as the JSON literal null, is reported as
            // an invalid spec.
            var spec = JsonSerializer.Deserialize<MixdownSpec>(File.ReadAllText(args[1]), JsonOptions)
                ?? throw new InvalidDataException("invalid spec");
            var result = RunMixdown(spec, new NAudioFileReader(), ProbeChannels);
            Console.WriteLine(JsonSerializer.Serialize(new { channels = result.Channels, duration = result.Duration, peak = result.Peak }));
            return 0;
        }
        catch (Exception ex) { return Fail(ex.Message); }
    }

    /// <summary>オフラインレンダ（48kHz 固定）の本体。spec→result は単体テスト可能</summary>
    public static MixdownResult RunMixdown(MixdownSpec spec, IAudioFileReader reader, Func<string, int> probeChannels)
    {
        if (string.IsNullOrWhiteSpace(spec.Output))
        {
            throw new InvalidDataException("output is required");
        }
        // Requires Mix to be present with at least one track, and binds it to mix.
        if (spec.Mix is not { Tracks.Length: > 0 } mix)
        {
            throw new InvalidDataException("no tracks");
        }
        // Any value other than "multi", including a missing one, selects stereo.
        var stereo = !string.Equals(spec.Channels, "multi", StringComparison.OrdinalIgnoreCase); // 既定 stereo
        var bitDepth = spec.BitDepth ?? 24;                                                      // 既定 24
        var mixed = MixTracks(mix, stereo, reader, probeChannels);
        // TrackMixdown.Mix renders at its own rate; that rate labels the WAV and gives the duration.
        const int outSr = (int)TrackMixdown.SampleRate;
        // Peak is the largest absolute sample value over the first Frames × Channels samples of
        // the mix.
        var peak = 0f;
        for (var i = 0; i < mixed.Frames * mixed.Channels; i++)
        {
            peak = Math.Max(peak, Math.Abs(mixed.Samples[i]));
        }
        WavWriter.Write(spec.Output, mixed.Samples, mixed.Channels, mixed.Frames, outSr, bitDepth);
        // Duration is the rendered frame count divided by the render rate.
        return new MixdownResult(mixed.Channels, mixed.Frames / (double)outSr, peak);
    }

    /// <summary>Mix（masterGain + track 列）を TrackMixdown.Mix の入力に変換してミックスする。
    /// track.id は index+1、masterGain 未指定は 0dB。</summary>
    public static TrackMixdown.Mixed MixTracks(MixSpec mix, bool stereo, IAudioFileReader reader, Func<string, int> probeChannels)
    {
        var tracks = mix.Tracks;
        var inputs = new List<TrackMixdown.Input>();
        for (var i = 0; i < tracks.Length; i++)
        {
            var segs = TrackFactory.ToSegments(tracks[i]);
            foreach (var seg in segs)
            {
                // Files are checked for existence only with the real NAudio reader, so readers
                // given fake paths can still mix.
                if (!File.Exists(seg.FilePath) && reader is NAudioFileReader)
                {
                    throw new EngineException(EngineErrorKind.FileReadFailed, $"file not found: {seg.FilePath}");
                }
            }
            // Track ids start at 1, taken from the track's position in the spec.
            inputs.Add(new TrackMixdown.Input(TrackFactory.Create(i + 1, tracks[i]), segs));
        }
        // A missing master gain is passed as 0 dB.
        return TrackMixdown.Mix(inputs, mix.MasterGain ?? 0f, stereo, reader, probeChannels);
    }

    private static int ProbeChannels(string path)
    {
        // Opens the file only to read its channel count.
        using var reader = new AudioFileReader(path);
        return reader.WaveFormat.Channels;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("error: " + message);
        return 1;
    }
}

/// <summary>mixdown の入力仕様（JSON）。</summary>
public sealed class MixdownSpec
{
    /// <summary>
    /// Defaults to empty, which RunMixdown rejects.
    /// </summary>
    public string Output { get; set; } = "";
    public string? Channels { get; set; }
    /// <summary>
    /// When null, RunMixdown writes 24-bit.
    /// </summary>
    public int? BitDepth { get; set; }
    public MixSpec? Mix { get; set; }
}

/// <summary>Mix 入力（masterGain と track 列）。masterGain 未指定は 0dB。</summary>
public sealed class MixSpec
{
    public float? MasterGain { get; set; }
    public TrackJson[] Tracks { get; set; } = [];
}
