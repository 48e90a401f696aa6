/*
 * Opens a named ASIO driver as an audio output. It pulls interleaved Float32 samples from an
 * IAudioSource through SourceSampleProvider, uses every output channel the driver reports, and
 * picks its sample rate with ResolveSampleRate. The constructor records the driver in
 * DeviceEnumerator.InUseAsioDriver so that enumeration does not reopen it. Dispose clears that
 * mark only if it still names this driver. Start and Stop are guarded by _started, so repeated
 * calls do nothing, and a driver reset request is passed on as DeviceLost without restarting.
 */
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Diagnostics;

namespace StageMaster.Output;

/// <summary>
/// <see cref="IAudioOutput"/> の ASIO 実装（NAudio の <see cref="AsioOut"/> を包む）。
/// バッファ長はドライバの設定に従う（<see cref="FramesPerBuffer"/>）。
/// サンプル形式は Float32。
/// </summary>
public sealed class AsioOutput : IAudioOutput
{
    /// <summary>優先 SR が非対応だった場合のフォールバック候補（優先度順）。</summary>
    private static readonly int[] FallbackSampleRates = { 48000, 44100, 96000, 88200, 192000 };

    private readonly AsioOut _asio;
    private bool _started;

    public AsioOutput(string driverName, IAudioSource source, double preferredSampleRate)
    {
        DeviceName = driverName;
        // The driver is opened before the try block, and any failure after this point disposes it
        // before rethrowing, so a failed constructor does not keep the driver open.
        _asio = new AsioOut(driverName);
        try
        {
            int channels = _asio.DriverOutputChannelCount;
            if (channels <= 0)
                throw new EngineException(EngineErrorKind.DeviceUnavailable,
                    $"ASIO '{driverName}' に出力チャンネルがありません");

            // Example: a preferred 44100.4 rounds to 44100. If the driver does not support that
            // rate, the first supported fallback in list order (for instance 48000) is used, and
            // Format holds the rate actually chosen, not the requested one.
            int sampleRate = ResolveSampleRate(_asio, preferredSampleRate);
            Format = new HwFormat(channels, sampleRate);

            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            _asio.Init(new SourceSampleProvider(source, waveFormat).ToWaveProvider());
            _asio.DriverResetRequest += OnDriverResetRequest;
            DeviceEnumerator.InUseAsioDriver = driverName; // この起動中は ch 数キャッシュを使う
        }
        catch
        {
            _asio.Dispose();
            throw;
        }

        Log.D($"[ASIO] {driverName}: {Format.ChannelCount}ch @ {(int)Format.SampleRate}Hz  " +
              $"buffer={_asio.FramesPerBuffer} frames");
    }

    /// <summary>ドライバがリセットを要求した（SR 変更など）。自動復旧はしない。</summary>
    public event Action<string> DeviceLost;

    private void OnDriverResetRequest(object sender, EventArgs e)
    {
        Log.D($"[ASIO] {DeviceName}: ドライバがリセットを要求しました（再生は継続できません）");
        DeviceLost?.Invoke("ASIO driver reset requested: " + DeviceName);
    }

    public HwFormat Format { get; }

    /// <summary>ハードウェアのブロックサイズ。</summary>
    public int FramesPerBuffer => _asio.FramesPerBuffer;

    public string DeviceName { get; }

    public void Start()
    {
        if (_started) return;
        _asio.Play();
        _started = true;
    }

    public void Stop()
    {
        if (!_started) return;
        _asio.Stop();
        _started = false;
    }

    public void Dispose()
    {
        _asio.DriverResetRequest -= OnDriverResetRequest;
        // The name is compared before clearing so that disposing this output does not erase a mark
        // set by a later output for a different driver.
        if (DeviceEnumerator.InUseAsioDriver == DeviceName)
            DeviceEnumerator.InUseAsioDriver = null;
        try { Stop(); }
        catch (Exception e) { Log.D($"[ASIO] {DeviceName}: 停止に失敗しました: {e.Message}"); }
        _asio.Dispose();
    }

    private static int ResolveSampleRate(AsioOut asio, double preferred)
    {
        // A preferred rate of zero or less skips the first check and goes straight to the fallback
        // list. If no candidate is supported, the constructor fails with DeviceUnavailable.
        int wanted = (int)Math.Round(preferred);
        if (wanted > 0 && asio.IsSampleRateSupported(wanted)) return wanted;
        foreach (int candidate in FallbackSampleRates)
        {
            if (asio.IsSampleRateSupported(candidate))
            {
                Log.D($"[ASIO] {wanted}Hz は非対応のため {candidate}Hz を使用します");
                return candidate;
            }
        }
        throw new EngineException(EngineErrorKind.DeviceUnavailable,
            "ドライバが対応するサンプルレートを特定できません");
    }
}
