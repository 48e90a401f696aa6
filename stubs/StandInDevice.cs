// Stand-in plumbing shared by the WASAPI and ASIO stand-ins (not a NAudio type): a device thread
// that runs one block at a time at the real-time pace of its format, the STANDIN_OUTPUT_WAV copy
// of what an output pulls, and the STANDIN_INPUT_WAV samples an input delivers.
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.StandIn;

/// <summary>Calls a block callback on its own thread, one block per block's worth of real time.</summary>
internal sealed class DeviceClock(int framesPerBlock, int sampleRate, Action block)
{
    private Thread? _thread;
    private volatile bool _running;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "standin-device" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        for (long blocks = 1; _running; blocks++)
        {
            block();
            var wait = TimeSpan.FromSeconds((double)blocks * framesPerBlock / sampleRate) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }
}

/// <summary>An output: pulls block after block from its provider, and copies each block to STANDIN_OUTPUT_WAV when it is set.</summary>
internal sealed class OutputStream : IDisposable
{
    private readonly IWaveProvider _provider;
    private readonly byte[] _block;
    private readonly WaveFileWriter? _wav;
    private readonly DeviceClock _clock;

    public OutputStream(IWaveProvider provider, int framesPerBlock)
    {
        _provider = provider;
        var format = provider.WaveFormat;
        _block = new byte[framesPerBlock * format.BlockAlign];
        var path = Environment.GetEnvironmentVariable("STANDIN_OUTPUT_WAV");
        if (!string.IsNullOrEmpty(path)) _wav = new WaveFileWriter(path, format);
        _clock = new DeviceClock(framesPerBlock, format.SampleRate, Pull);
    }

    public void Start() => _clock.Start();

    public void Stop() => _clock.Stop();

    private void Pull()
    {
        var read = _provider.Read(_block);
        if (_wav == null || read <= 0) return;
        _wav.Write(_block, 0, read);
        _wav.Flush();
    }

    public void Dispose()
    {
        Stop();
        _wav?.Dispose();
    }
}

/// <summary>An input: the samples of STANDIN_INPUT_WAV at the device rate, looped; silence when it is unset.</summary>
internal sealed class InputSignal
{
    private readonly float[] _samples = [];
    private readonly int _fileChannels = 1;
    private long _frame;

    public InputSignal(int sampleRate)
    {
        var path = Environment.GetEnvironmentVariable("STANDIN_INPUT_WAV");
        if (string.IsNullOrEmpty(path)) return;
        using var reader = new WaveFileReader(path);
        ISampleProvider source = reader.ToSampleProvider();
        if (reader.WaveFormat.SampleRate != sampleRate) source = new WdlResamplingSampleProvider(source, sampleRate);
        _fileChannels = reader.WaveFormat.Channels;
        var all = new List<float>();
        var buffer = new float[sampleRate * _fileChannels];
        int read;
        while ((read = source.Read(buffer)) > 0) all.AddRange(buffer.AsSpan(0, read));
        _samples = [.. all];
    }

    /// <summary>Fills frames × channels interleaved samples; device channel n takes file channel n mod the file's count.</summary>
    public void Fill(Span<float> interleaved, int frames, int channels)
    {
        var fileFrames = _samples.Length / _fileChannels;
        for (var f = 0; f < frames; f++)
        {
            var at = fileFrames == 0 ? -1 : (_frame + f) % fileFrames * _fileChannels;
            for (var c = 0; c < channels; c++)
                interleaved[f * channels + c] = at < 0 ? 0f : _samples[at + c % _fileChannels];
        }
        _frame += frames;
    }
}
