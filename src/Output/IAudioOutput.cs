/*
 * Declares the selectable output backends and the disposable device contract: format, negotiated
 * buffer size, name, a device-lost notification, and start/stop.
 */
using StageMaster.Audio;

namespace StageMaster.Output;

public enum OutputBackend
{
    Asio,
    Wasapi,
}

/// <summary>
/// 音声出力デバイス。
/// </summary>
public interface IAudioOutput : IDisposable
{
    HwFormat Format { get; }

    /// <summary>
    /// ドライバが確定したバッファフレーム数。
    /// </summary>
    int FramesPerBuffer { get; }

    string DeviceName { get; }

    event Action<string> DeviceLost;

    void Start();

    void Stop();
}
