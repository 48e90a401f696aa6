// Stand-in for NAudio's WASAPI classes (Windows Core Audio), used where Windows is absent: one
// render and one capture endpoint, each the default of its flow, with a 2 ch 48 kHz IEEE-float mix
// format. Output and capture run on StandInDevice's clock.
using NAudio.StandIn;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Multimedia }

    public enum DeviceState { Active }

    public enum AudioClientShareMode { Shared }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        private static readonly MMDevice[] Endpoints =
        [
            new("standin-render", "Stand-in Speakers", DataFlow.Render),
            new("standin-capture", "Stand-in Microphone", DataFlow.Capture),
        ];

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state) =>
            Endpoints.Where(d => d.Flow == flow);

        /// <summary>
        /// This stub always returns true, and EnumerateAudioEndPoints ignores the state filter;
        /// NAudio asks Windows for both.
        /// </summary>
        public bool HasDefaultAudioEndpoint(DataFlow flow, Role role) => true;

        public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) => Endpoints.First(d => d.Flow == flow);

        public MMDevice GetDevice(string id) =>
            Endpoints.FirstOrDefault(d => d.ID == id) ?? throw new ArgumentException($"no audio endpoint with id '{id}'");

        public void Dispose() { }
    }

    public sealed class MMDevice(string id, string friendlyName, DataFlow flow) : IDisposable
    {
        public string ID { get; } = id;
        public string FriendlyName { get; } = friendlyName;
        internal DataFlow Flow { get; } = flow;

        public AudioClient CreateAudioClient() => new();

        public void Dispose() { }
    }

    public sealed class AudioClient : IDisposable
    {
        public WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public void Dispose() { }
    }

    /// <summary>Capture from the stand-in microphone: mix-format blocks of the buffer length, at real-time pace.</summary>
    public sealed class WasapiCapture : IDisposable
    {
        private readonly DeviceClock _clock;
        private readonly InputSignal _signal;
        private readonly float[] _samples;
        private readonly byte[] _bytes;

        public WasapiCapture(MMDevice device, bool useEventSync, int audioBufferMillisecondsLength)
        {
            WaveFormat = device.CreateAudioClient().MixFormat;
            var frames = WaveFormat.SampleRate * audioBufferMillisecondsLength / 1000;
            _samples = new float[frames * WaveFormat.Channels];
            _bytes = new byte[_samples.Length * 4];
            _signal = new InputSignal(WaveFormat.SampleRate);
            _clock = new DeviceClock(frames, WaveFormat.SampleRate, Deliver);
        }

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording() => _clock.Start();

        public void StopRecording() => _clock.Stop();

        private void Deliver()
        {
            _signal.Fill(_samples, _samples.Length / WaveFormat.Channels, WaveFormat.Channels);
            Buffer.BlockCopy(_samples, 0, _bytes, 0, _bytes.Length);
            DataAvailable?.Invoke(this, new WaveInEventArgs(_bytes, _bytes.Length));
        }

        public void Dispose() => StopRecording();
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>Shared-mode output to the stand-in speakers: pulls one latency's worth of frames per block.</summary>
    public sealed class WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) : IDisposable
    {
        private OutputStream? _stream;

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        /// <summary>
        /// The device, share mode and event-sync arguments are ignored. Unlike NAudio's WasapiOut,
        /// which stops and raises PlaybackStopped once the provider returns no bytes, this stub
        /// keeps pulling and raises PlaybackStopped only from Stop.
        /// </summary>
        public void Init(IWaveProvider waveProvider) =>
            _stream = new OutputStream(waveProvider, waveProvider.WaveFormat.SampleRate * latency / 1000);

        public void Play() => _stream?.Start();

        public void Stop()
        {
            _stream?.Stop();
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(null));
        }

        public void Dispose() => _stream?.Dispose();
    }
}
