/*
 * Opens the output backend for a selected or default device and wraps WASAPI failures as
 * EngineException. OpenWithMixer solves an ordering problem: the Mixer needs the output's format,
 * but the output needs a source when it is built. A DeferredSource therefore renders silence until
 * the mixer is attached after the device is open, and callers only ever see IAudioOutput and
 * Mixer.
 */
using NAudio.CoreAudioApi;
using StageMaster.Audio;
using StageMaster.Diagnostics;

namespace StageMaster.Output;

/// <summary>
/// 出力デバイスの種類と選択済みデバイスから <see cref="IAudioOutput"/> を開く
/// ファクトリ。バックエンド種別とサンプルレートの解決をここに集約し、
/// 呼び出し側はプラットフォーム固有の型を知らないまま使える。
/// </summary>
public static class AudioOutputFactory
{
    /// <summary>優先サンプルレートの既定。</summary>
    public const double DefaultSampleRate = 48000;

    /// <summary>
    /// 選択済みデバイスを開く。<paramref name="device"/> が null の場合は
    /// 既定デバイスを選ぶ。出力デバイスが 1 つも無ければ例外を投げる。
    /// </summary>
    public static IAudioOutput Open(OutputDevice device, IAudioSource source,
                                    double preferredSampleRate = DefaultSampleRate)
    {
        // A null device falls back to DeviceEnumerator.Default over a fresh enumeration, which
        // returns null only when nothing was listed.
        var dev = device ?? DeviceEnumerator.Default(DeviceEnumerator.List());
        if (dev is null)
            throw new EngineException(EngineErrorKind.DeviceUnavailable, "出力デバイスが見つかりません");

        // Every backend other than Asio goes to WASAPI, and preferredSampleRate reaches only ASIO
        // because WASAPI uses the shared mix format.
        return dev.Backend switch
        {
            OutputBackend.Asio => new AsioOutput(dev.Key, source, preferredSampleRate),
            _ => OpenWasapi(dev, source),
        };
    }

    /// <summary>
    /// 出力を開き、その出力フォーマットに合わせた <see cref="Mixer"/> を返す。
    /// </summary>
    /// <remarks>
    /// 出力フォーマットはデバイスを開くまで確定しないため、先に遅延ソースで
    /// 出力を開き、その後に出力フォーマットからミキサーを作って接続する。
    /// </remarks>
    public static (IAudioOutput Output, Mixer Mixer) OpenWithMixer(
        OutputDevice device, double preferredSampleRate = DefaultSampleRate)
    {
        // 出力を開いた後にミキサーを接続する 2 段構え（ミキサーは出力の
        // フォーマットが必要）。
        var deferred = new DeferredSource();
        var output = Open(device, deferred, preferredSampleRate);
        var mixer = new Mixer(output.Format);
        // The mixer is attached only after Open has returned and Format is known. Until this line
        // DeferredSource renders silence instead of calling a mixer that does not exist yet.
        deferred.Attach(mixer);
        Log.D($"[Engine] 出力: {output.DeviceName}  {output.Format.ChannelCount}ch " +
              $"@ {(int)output.Format.SampleRate}Hz");
        return (output, mixer);
    }

    private static IAudioOutput OpenWasapi(OutputDevice d, IAudioSource source)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return new WasapiOutput(enumerator.GetDevice(d.Key), source);
        }
        catch (Exception e) when (e is not EngineException)
        {
            // The exception filter lets an EngineException thrown by WasapiOutput pass through
            // unchanged, while any other failure, such as an unknown endpoint ID, is rewrapped
            // with the device name.
            throw new EngineException(EngineErrorKind.DeviceUnavailable,
                $"WASAPI デバイス '{d.Name}' を開けません: {e.Message}");
        }
    }

    /// <summary>
    /// 出力デバイスを開く前にソースを渡すためのラッパ。
    /// <see cref="Attach"/> するまでは無音を返す。
    /// </summary>
    private sealed class DeferredSource : IAudioSource
    {
        /// <summary>
        /// The field is volatile so that the render thread sees the reference written by Attach
        /// from another thread. Render copies it to a local once, so each call works with a single
        /// value.
        /// </summary>
        private volatile IAudioSource _inner;

        /// <summary>
        /// Before Attach this reports default(HwFormat).
        /// </summary>
        public HwFormat Format => _inner?.Format ?? default;

        public void Attach(IAudioSource inner) => _inner = inner;

        public void Render(Span<float> destination, int frames)
        {
            var inner = _inner;
            if (inner is null) destination.Clear();
            else inner.Render(destination, frames);
        }
    }
}
