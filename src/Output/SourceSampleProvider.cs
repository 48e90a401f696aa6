/*
 * Adapts an IAudioSource to NAudio's ISampleProvider by rendering whole frames into the buffer
 * NAudio supplies, and turns any render exception into silence.
 */
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Diagnostics;

namespace StageMaster.Output;

/// <summary>
/// <see cref="IAudioSource"/> を NAudio の <see cref="ISampleProvider"/> に変換する
/// 薄いアダプタ。WASAPI/ASIO 出力で共有する。
/// 出力はインターリーブ Float32。
/// </summary>
internal sealed class SourceSampleProvider : ISampleProvider
{
    private readonly IAudioSource _source;
    private int _failureLogged; // 例外 1 回だけ記録（レンダースレッドのスパム防止）

    public SourceSampleProvider(IAudioSource source, WaveFormat waveFormat)
    {
        _source = source;
        WaveFormat = waveFormat;
    }

    public WaveFormat WaveFormat { get; }

    public int Read(Span<float> buffer)
    {
        int channels = WaveFormat.Channels;
        // Example: a 1025-sample buffer with 2 channels gives 512 frames, so only 1024 samples are
        // written and returned, and a partial frame is never reported.
        int frames = buffer.Length / channels;
        var dest = buffer[..(frames * channels)];

        // ここで例外を捕まえないとオーディオスレッドが落ちる。
        // 無音を返して出力を継続し、原因を 1 回だけ記録する。
        try { _source.Render(dest, frames); }
        catch (Exception e)
        {
            dest.Clear();
            // Interlocked ensures only the first failure is logged even across threads. Later
            // failures still return silence.
            if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
                Log.D($"[Render] レンダリングで例外が発生しました（以降は無音を返します）: {e}");
        }
        return frames * channels;
    }
}
