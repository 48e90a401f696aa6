// Stand-in for NAudio's MediaFoundationReader (Windows Media Foundation), used where Windows is
// absent: it decodes the first audio stream of a media file through ffmpeg, with ffprobe telling
// the stream's sample rate and channel count. The samples come as 32-bit float PCM through a pipe.
using System.Diagnostics;
using System.Globalization;

namespace NAudio.Wave;

public sealed class MediaFoundationReader : IWaveProvider, IDisposable
{
    private readonly Process _decoder;

    public MediaFoundationReader(string file)
    {
        var probe = Run("ffprobe", "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=sample_rate,channels",
            "-of", "csv=p=0", file);
        var stream = probe.StandardOutput.ReadToEnd().Trim();
        var error = probe.StandardError.ReadToEnd().Trim();
        probe.WaitForExit();
        var fields = stream.Split(',');
        if (fields.Length < 2
            || !int.TryParse(fields[0], CultureInfo.InvariantCulture, out var rate)
            || !int.TryParse(fields[1], CultureInfo.InvariantCulture, out var channels))
        {
            throw new InvalidDataException(error.Length > 0 ? error : $"no audio stream in {file}");
        }
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
        _decoder = Run("ffmpeg", "-v", "error", "-nostdin", "-i", file, "-map", "0:a:0", "-f", "f32le", "-acodec", "pcm_f32le", "-");
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Fills the buffer from the decoder's pipe; fewer bytes only at the end of the stream.</summary>
    public int Read(Span<byte> buffer)
    {
        var total = 0;
        int read;
        while (total < buffer.Length && (read = _decoder.StandardOutput.BaseStream.Read(buffer[total..])) > 0) total += read;
        return total;
    }

    public void Dispose()
    {
        if (!_decoder.HasExited) _decoder.Kill();
        _decoder.Dispose();
    }

    private static Process Run(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = program == "ffprobe" };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new InvalidOperationException($"{program} did not start");
    }
}
