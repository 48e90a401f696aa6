// Stand-in for NAudio.Asio's AsioOut, used where Windows and its ASIO drivers are absent: one
// driver with 8 outputs and 8 inputs, rates 44100, 48000, 88200 and 96000 Hz, and 512-frame
// buffers, running on StandInDevice's clock.
using NAudio.StandIn;

namespace NAudio.Wave;

public sealed class AsioOut : IDisposable
{
    private const string DriverName = "Stand-in ASIO";
    private static readonly int[] SampleRates = [44100, 48000, 88200, 96000];

    private OutputStream? _output;
    private DeviceClock? _input;
    private InputSignal? _signal;
    private float[] _inputSamples = [];

    public AsioOut(string driverName)
    {
        if (driverName != DriverName) throw new ArgumentException($"ASIO driver '{driverName}' is not installed");
    }

    public static string[] GetDriverNames() => [DriverName];

    public int DriverOutputChannelCount => 8;

    public int DriverInputChannelCount => 8;

    public int FramesPerBuffer => 512;

    public int InputChannelOffset { get; set; }

    /// <summary>
    /// This stub never raises DriverResetRequest, whereas NAudio raises it when the ASIO driver
    /// asks for a reset.
    /// </summary>
    public event EventHandler? DriverResetRequest;

    public event EventHandler<AsioAudioAvailableEventArgs>? AudioAvailable;

    public bool IsSampleRateSupported(int sampleRate) => SampleRates.Contains(sampleRate);

    public void Init(IWaveProvider waveProvider) => InitRecordAndPlayback(waveProvider, 0, 0);

    public void InitRecordAndPlayback(IWaveProvider? waveProvider, int recordChannels, int recordOnlySampleRate)
    {
        if (waveProvider != null)
        {
            if (waveProvider.WaveFormat.Channels > DriverOutputChannelCount || !IsSampleRateSupported(waveProvider.WaveFormat.SampleRate))
                throw new ArgumentException("format not supported by the driver");
            _output = new OutputStream(waveProvider, FramesPerBuffer);
        }
        if (recordChannels <= 0) return;
        if (!IsSampleRateSupported(recordOnlySampleRate) || InputChannelOffset + recordChannels > DriverInputChannelCount)
            throw new ArgumentException("input channels or rate not supported by the driver");
        _signal = new InputSignal(recordOnlySampleRate);
        _inputSamples = new float[FramesPerBuffer * recordChannels];
        _input = new DeviceClock(FramesPerBuffer, recordOnlySampleRate, Deliver);
    }

    private void Deliver()
    {
        var channels = _inputSamples.Length / FramesPerBuffer;
        _signal!.Fill(_inputSamples, FramesPerBuffer, channels);
        AudioAvailable?.Invoke(this, new AsioAudioAvailableEventArgs(_inputSamples, FramesPerBuffer, channels));
    }

    public void Play()
    {
        _output?.Start();
        _input?.Start();
    }

    public void Stop()
    {
        _output?.Stop();
        _input?.Stop();
    }

    public void Dispose()
    {
        _input?.Stop();
        _output?.Dispose();
    }
}

/// <summary>One buffer of input: SamplesPerBuffer frames on each of InputBuffers' channels.</summary>
public sealed class AsioAudioAvailableEventArgs(float[] interleaved, int samplesPerBuffer, int channels) : EventArgs
{
    public int SamplesPerBuffer { get; } = samplesPerBuffer;

    /// <summary>
    /// Every pointer is IntPtr.Zero in this stub, unlike NAudio, where each points to the driver's
    /// input buffer for its channel; only GetAsInterleavedSamples gives the samples here.
    /// </summary>
    public IntPtr[] InputBuffers { get; } = new IntPtr[channels];

    public int GetAsInterleavedSamples(float[] samples)
    {
        interleaved.CopyTo(samples, 0);
        return interleaved.Length;
    }
}
