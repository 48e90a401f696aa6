/*
 * Builds the soundtrack for an exported video at 48 kHz stereo. Open turns the edit ranges, given
 * in seconds, into sample-frame parts. It opens the original audio only when some unmuted sound is
 * wanted, and it preloads one overlay: either the mix-bus render or the master file. Read is then
 * called repeatedly. Each call advances a shared cursor, sums the overlapping slices of every
 * unmuted part and adds the overlay. Dispose releases the original audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StageMaster.Audio;
using StageMaster.Cli;
using StageMaster.Server;

namespace StageMaster.Export;

/// <summary>
/// エクスポート動画に載せる音声：元音声トラックの区間ごとの読み出し +
/// ミックスバス（またはマスター音声）の重ね。
/// </summary>
/// <remarks>
/// 各区間は `From`（元動画上の区間の始点）から編集済み動画上の長さだけ載り、
/// 隣の区間とはそのまま継ぐ。ミュートの区間は鳴らない。
/// </remarks>
internal sealed class ExportAudio : IDisposable
{
    public const int SampleRate = 48000;

    /// <summary>
    /// Total length in sample frames on the edited timeline. Each frame is a stereo pair of floats.
    /// </summary>
    public long Frames { get; }

    /// <summary>
    /// 編集済み動画上の区間（開始・終了フレーム）と元音声上の開始フレーム・ミュート。
    /// </summary>
    private readonly List<Part> _parts;
    /// <summary>
    /// Null when the original audio is muted in the spec or when every part is muted.
    /// </summary>
    private readonly OriginalAudio? _original;
    private readonly float _originalGain;

    /// <summary>
    /// 重ねる音声（48 kHz ステレオ）とその置き位置（編集済み動画上のフレーム番号）。
    /// </summary>
    private readonly float[]? _added;

    private readonly long _addedAt;
    private readonly float _addedGain;

    /// <summary>
    /// Next frame on the edited timeline that Read will write. It is advanced by the full requested
    /// count even past Frames.
    /// </summary>
    private long _position;

    /// <summary>編集済み動画上の区間と、元音声上の開始位置。</summary>
    private sealed record Part(long Start, long End, long From, bool Mute);

    /// <summary>
    /// <paramref name="spec"/> の編集モデルから音声の取り方を起こす。
    /// 元音声・重ねる音声のどちらも無ければ null（音なしの動画）。
    /// ミックスのトラックがあればそれを、無ければマスター音声を重ねる。
    /// </summary>
    public static ExportAudio? Open(ExportVideoSpec spec, IReadOnlyList<(double Start, double End, bool Mute)> ranges)
    {
        // Convert each range to sample frames. at is the running edited-timeline time, so parts
        // follow one another. Example: (10,12,false),(20,21,true) gives Start 0, End 96000, From
        // 480000; then Start 96000, End 144000, From 960000, muted.
        var parts = new List<Part>();
        double at = 0;
        foreach (var (s, e, mute) in ranges)
        {
            parts.Add(new((long)Math.Round(at * SampleRate),
                          (long)Math.Round((at + e - s) * SampleRate),
                          (long)Math.Round(s * SampleRate), mute));
            at += e - s;
        }
        long frames = (long)Math.Round(at * SampleRate);

        // Unmuted parts exist but the spec's own Mute is true, so the file is not opened at all.
        bool originalWanted = spec.OriginalAudio?.Mute is not true && parts.Any(p => !p.Mute);
        var original = originalWanted ? OriginalAudio.Open(spec.Video) : null;

        float[]? added = null;
        long addedAt = 0;
        float addedGain = 1;
        try
        {
            if (spec.Mix is { Tracks.Length: > 0 } mix)
            {
                // A mix render sits at frame 0 with unity gain. Its gain and offset handling stay
                // inside MixTracks.
                added = OfflineCommands.MixTracks(
                    mix, true, new NAudioFileReader(), ProbeChannels).Samples;
            }
            else if (spec.Master is { } master)
            {
                // マスター音声は伸張せず、チャンネルを整えて置く。
                var data = new NAudioFileReader().Read(master.File, SampleRate);
                added = OriginalAudio.ToStereo(data.Samples, data.ChannelCount);
                // Negative or missing offsets place the master at frame 0.
                addedAt = (long)Math.Round(Math.Max(0, master.Offset ?? 0) * SampleRate);
                addedGain = Linear(master.Gain);
            }
        }
        catch
        {
            // 重ねる音声を読めなければ、開いた元音声を閉じてから例外を伝播させる
            original?.Dispose();
            throw;
        }

        // Returning null, rather than an instance that writes silence, tells the caller the video
        // has no audio.
        return original is null && added is null
            ? null
            : new ExportAudio(parts, frames, original, Linear(spec.OriginalAudio?.Gain), added, addedAt, addedGain);
    }

    private ExportAudio(List<Part> parts, long frames, OriginalAudio? original, float originalGain,
                        float[]? added, long addedAt, float addedGain)
    {
        _parts = parts;
        Frames = frames;
        _original = original;
        _originalGain = originalGain;
        _added = added;
        _addedAt = addedAt;
        _addedGain = addedGain;
    }

    /// <summary>次の <c>target.Length / 2</c> フレーム（ステレオ交互）を <paramref name="target"/> に書く。</summary>
    public void Read(Span<float> target)
    {
        // Frames beyond Frames, and frames no source covers, stay silent because of this clear.
        target.Clear();
        long from = _position;
        long to = Math.Min(Frames, from + target.Length / 2);
        _position += target.Length / 2;
        if (_original is not null)
        {
            foreach (var part in _parts)
            {
                long a = Math.Max(from, part.Start);
                long b = Math.Min(to, part.End);
                if (part.Mute || b <= a) continue;
                // Intersect the requested window with the part. Example: part Start 96000, End
                // 144000, From 960000 and a read of 1024 frames at 100000 gives source frame
                // 964000 at target offset 0.
                int n = (int)(b - a) * 2;
                // The scratch buffer only grows, so steady-size reads allocate once.
                if (_scratch.Length < n) _scratch = new float[n];
                var read = _scratch.AsSpan(0, n);
                read.Clear();
                _original.Read(part.From + (a - part.Start), read);
                int o = (int)(a - from) * 2;
                for (int i = 0; i < n; i++)
                    target[o + i] += read[i] * _originalGain;
            }
        }
        if (_added is not null)
        {
            long a = Math.Max(from, _addedAt);
            // Overlay window in frames. _added.Length / 2 is its frame count, because the samples
            // are interleaved stereo.
            long b = Math.Min(to, _addedAt + _added.Length / 2);
            for (long f = a; f < b; f++)
            {
                int o = (int)(f - from) * 2;
                int i = (int)(f - _addedAt) * 2;
                target[o] += _added[i] * _addedGain;
                target[o + 1] += _added[i + 1] * _addedGain;
            }
        }
    }

    /// <summary>
    /// Reused between Read calls to hold each part's slice.
    /// </summary>
    private float[] _scratch = [];

    /// <summary>
    /// The overlay is a plain array, so only the original audio holds anything to release.
    /// </summary>
    public void Dispose() => _original?.Dispose();

    /// <summary>
    /// Decibels to amplitude factor. Null means 0 dB, giving 1; -6 dB gives about 0.501.
    /// </summary>
    private static float Linear(float? db) => MathF.Pow(10, (db ?? 0) / 20);

    /// <summary>
    /// Channel counts for MixTracks are read from the file header through NAudio's reader.
    /// </summary>
    private static int ProbeChannels(string path)
    {
        using var reader = new NAudio.Wave.AudioFileReader(path);
        return reader.WaveFormat.Channels;
    }
}
