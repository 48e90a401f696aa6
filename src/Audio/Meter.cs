/*
 * Collects rendered interleaved output into fixed blocks of 1600 frames and hands each full block
 * to a thread-pool work item, which turns it into per-channel RMS and peak levels in dBFS plus a
 * left/right correlation. Accumulate runs on the render thread and fills _buffer. When a block
 * completes and no analysis is running, the two arrays swap, so Run reads the completed block as
 * _spare while new frames land in the other. The _busy flag gates this handoff: a compare-exchange
 * sets it before queuing, and Run clears it when it finishes.
 */
namespace StageMaster.Audio;

using System;
using System.Threading;

/// <summary>
/// 出力を約 33 ms ごと (1600 frames at 48 kHz) にバッファし、1 バッファを 1 回の
/// <see cref="MeterAnalyzer.Analyze"/> で解析する。常時計算してもコストは出力
/// 33 ms あたり 1 回の O(frames×ch) のみで、UI が読んでいない間も値は最新になる。
/// 解析は ThreadPool へ渡して行い、レンダースレッドをブロックしない。
/// 解析の実行中に溜まった次のバッファは解析せずに破棄する。
/// <para>
/// コールバックは 33 ms 間隔では UI スレッドに渡してはならない
/// (window-layout-ui.md §6.2 の 33 ms ウォッチドッグを誤発火させる)。
/// ViewModel 側でメーター専用の書き込み間引き (~100 ms) を行うこと。
/// </para>
/// </summary>
public sealed class MeterAccumulator
{
    /// <summary>
    /// Counts frames, not samples, so a stereo block holds 3200 floats.
    /// </summary>
    public const int IntervalFrames = 1600;

    /// <summary>
    /// Read at the start of Accumulate and again in Run; while it is null, Accumulate ignores all
    /// input and nothing is buffered.
    /// </summary>
    public Action<MeterInfo>? Callback { get; set; }

    public void Accumulate(ReadOnlySpan<float> rendered, int frames, int channelCount)
    {
        // Returning early also leaves _filled unchanged, so frames buffered before the callback
        // was cleared stay in the partial block.
        if (Callback is null || channelCount <= 0 || frames <= 0)
        {
            return;
        }

        // A change in channel count reallocates both arrays and drops any partial block, because
        // frames of different widths cannot share one interleaved block.
        if (_buffer is null || _channelCount != channelCount)
        {
            _channelCount = channelCount;
            _buffer = new float[IntervalFrames * channelCount];
            _spare = new float[IntervalFrames * channelCount];
            _filled = 0;
        }

        var srcFrame = 0;
        while (srcFrame < frames)
        {
            // take is bounded by what remains of this call and by the room left in the block; e.g.
            // with 1500 frames filled and 256 incoming, 100 complete the block and the other 156
            // start the next one.
            var take = Math.Min(frames - srcFrame, IntervalFrames - _filled);
            rendered.Slice(srcFrame * channelCount, take * channelCount)
                    .CopyTo(_buffer.AsSpan(_filled * channelCount));
            _filled += take;
            srcFrame += take;

            if (_filled >= IntervalFrames)
            {
                // The fill position resets whether or not the block is analysed; if an analysis is
                // still busy, the next pass overwrites this block in place.
                _filled = 0;
                // Only the caller that flips _busy from 0 to 1 swaps and queues; Run writes 0 back
                // after the callback returns.
                if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0)
                {
                    (_buffer, _spare) = (_spare!, _buffer!);
                    // The same WorkItem instance is queued each time, so no object is allocated
                    // per block; the Unsafe variant does not capture the execution context.
                    ThreadPool.UnsafeQueueUserWorkItem(_work, preferLocal: false);
                }
            }
        }
    }

    /// <summary>エンジン停止時に溜め込みフレームを破棄する (古い余韻を混ぜない)。</summary>
    public void Reset() => _filled = 0;

    /// <summary>
    /// Runs on a thread-pool thread against the block swapped into _spare; clearing _busy in
    /// finally lets later blocks be queued even if analysis or the callback throws.
    /// </summary>
    private void Run()
    {
        try
        {
            var buffer = _spare;
            var channels = _channelCount;
            var callback = Callback;
            if (buffer is not null && channels > 0 && callback is not null)
            {
                callback(MeterAnalyzer.Analyze(buffer, channels));
            }
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Wraps a delegate as an IThreadPoolWorkItem so it can be queued directly without a closure
    /// per call.
    /// </summary>
    internal sealed class WorkItem(Action action) : IThreadPoolWorkItem
    {
        public void Execute() => action();
    }

    private readonly WorkItem _work;
    private float[]? _buffer;
    private float[]? _spare;
    private int _channelCount;
    private int _filled;
    private int _busy;

    public MeterAccumulator() => _work = new WorkItem(Run);
}

public readonly record struct MeterInfo(
    float[] Rms, float[] Peak, float? PhaseCorrelation);

/// <summary>
/// インターリーブ PCM の計測を行う純粋関数 (仕様書 §8)。
/// <para>
/// <see cref="MeterInfo.Rms"/> と <see cref="MeterInfo.Peak"/> はチャンネルごとの dBFS 値
/// (無音は −120 dB)。表示スケールは描画側が担当する。
/// </para>
/// </summary>
public static class MeterAnalyzer
{
    /// <summary>これ以下を無音とし −120 dB を返す閾値。</summary>
    private const float SilenceFloor = 1e-9f;

    /// <summary>
    /// One pass over the frames accumulates the sum of squares and the maximum absolute sample per
    /// channel, plus the sum of channel 0 times channel 1; levels are then converted with 20·log10,
    /// e.g. a full-scale sine gives RMS 0.707 (about −3 dB) and peak 1.0 (0 dB).
    /// </summary>
    public static MeterInfo Analyze(ReadOnlySpan<float> interleaved, int channelCount)
    {
        if (channelCount <= 0)
        {
            return new MeterInfo([], [], null);
        }

        // Trailing samples that do not fill a whole frame are ignored; e.g. 7 floats with 2
        // channels give 3 frames.
        var frames = interleaved.Length / channelCount;
        if (frames <= 0)
        {
            return new MeterInfo([], [], null);
        }

        var sumOfSquares = new double[channelCount];
        var peak = new float[channelCount];
        double cross = 0;

        for (var frame = 0; frame < frames; frame++)
        {
            var offset = frame * channelCount;
            for (var ch = 0; ch < channelCount; ch++)
            {
                var value = interleaved[offset + ch];
                // Squares are summed in double so long blocks keep their precision.
                sumOfSquares[ch] += (double)value * value;
                var magnitude = MathF.Abs(value);
                if (magnitude > peak[ch])
                {
                    peak[ch] = magnitude;
                }
            }

            if (channelCount >= 2)
            {
                cross += (double)interleaved[offset] * interleaved[offset + 1];
            }
        }

        var rms = new float[channelCount];
        var peakDb = new float[channelCount];
        for (var ch = 0; ch < channelCount; ch++)
        {
            var amplitude = (float)Math.Sqrt(sumOfSquares[ch] / frames);
            // Amplitudes at or below SilenceFloor map to FadeCurve.SilenceDb instead of taking the
            // log of zero.
            rms[ch] = amplitude > SilenceFloor
                ? 20f * MathF.Log10(amplitude)
                : FadeCurve.SilenceDb;

            var p = peak[ch];
            peakDb[ch] = p > SilenceFloor ? 20f * MathF.Log10(p) : FadeCurve.SilenceDb;
        }

        float? correlation = null;
        if (channelCount >= 2)
        {
            // Correlation is the cross term of the first two channels normalised by their
            // energies: +1 for identical channels, −1 when one is inverted, 0 when either is
            // silent; the clamp absorbs rounding just past ±1.
            var energyProduct = Math.Sqrt(sumOfSquares[0] * sumOfSquares[1]);
            correlation = energyProduct > 1e-12
                ? Math.Clamp((float)(cross / energyProduct), -1f, 1f)
                : 0f;
        }

        return new MeterInfo(rms, peakDb, correlation);
    }
}
