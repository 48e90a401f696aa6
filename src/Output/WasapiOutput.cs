/*
 * Opens a WASAPI endpoint in shared, event-driven mode. It reads the endpoint's mix format once to
 * fix Format and feeds the endpoint Float32 samples from the IAudioSource through
 * SourceSampleProvider. The output owns the MMDevice and disposes it both when the constructor
 * fails and in Dispose. A PlaybackStopped event carrying an exception is reported as DeviceLost,
 * and Start and Stop ignore repeated calls.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Diagnostics;

namespace StageMaster.Output;

/// <summary>
/// <see cref="IAudioOutput"/> の WASAPI 共有モード実装
/// （<see cref="WasapiOut"/>）。共有モードのミックスフォーマットをそのまま使う。
/// </summary>
public sealed class WasapiOutput : IAudioOutput
{
    /// <summary>レンダーバッファの長さ（ms）。<see cref="FramesPerBuffer"/> はこの値から求める。</summary>
    private const int LatencyMs = 50;

    private readonly MMDevice _device;
    private readonly WasapiOut _output;
    private bool _started;

    public WasapiOutput(MMDevice device, IAudioSource source)
    {
        _device = device;
        DeviceName = device.FriendlyName;

        // If any step below throws, the output (when created) and the device are disposed before
        // the exception leaves the constructor.
        try
        {
            // The temporary audio client is used only to read the mix format and is released right
            // after.
            using (var client = device.CreateAudioClient())
            {
                var mix = client.MixFormat;
                Format = new HwFormat(mix.Channels, mix.SampleRate);
            }

            _output = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, LatencyMs);
            // The Float32 format matches the mix format's rate and channel count, not a
            // caller-chosen rate.
            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(
                (int)Format.SampleRate, Format.ChannelCount);
            _output.Init(new SourceSampleProvider(source, waveFormat).ToWaveProvider());
            _output.PlaybackStopped += OnPlaybackStopped;
        }
        catch
        {
            // Init に失敗したら出力とデバイスを解放してから例外を伝播させる
            _output?.Dispose();
            _device.Dispose();
            throw;
        }

        Log.D($"[WASAPI] {DeviceName}: {Format.ChannelCount}ch @ {(int)Format.SampleRate}Hz  " +
              $"buffer={FramesPerBuffer} frames (共有モード)");
    }

    /// <summary>デバイスが外れるなどで出力が異常停止したときに通知される。</summary>
    public event Action<string> DeviceLost;

    private void OnPlaybackStopped(object sender, StoppedEventArgs e)
    {
        // 正常停止（Stop()）では Exception は null。
        if (e.Exception is null) return;
        Log.D($"[WASAPI] {DeviceName}: 再生が異常停止しました: {e.Exception.Message}");
        DeviceLost?.Invoke($"WASAPI playback stopped: {DeviceName}: {e.Exception.Message}");
    }

    public HwFormat Format { get; }

    /// <summary>ハードウェアのブロックサイズ。</summary>
    public int FramesPerBuffer => (int)(Format.SampleRate * LatencyMs / 1000.0);

    public string DeviceName { get; }

    public void Start()
    {
        if (_started) return;
        _output.Play();
        _started = true;
    }

    public void Stop()
    {
        if (!_started) return;
        _output.Stop();
        _started = false;
    }

    public void Dispose()
    {
        // Unsubscribing first keeps the Stop and disposal below from invoking OnPlaybackStopped.
        _output.PlaybackStopped -= OnPlaybackStopped;
        try { Stop(); }
        catch (Exception e) { Log.D($"[WASAPI] {DeviceName}: 停止に失敗しました: {e.Message}"); }
        _output.Dispose();
        _device.Dispose(); // MMDeviceEnumerator 由来のエンドポイントを解放
    }
}
