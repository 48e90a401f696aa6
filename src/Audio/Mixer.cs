/*
 * Sums the output of several playback sessions into one interleaved buffer and can pass the mix to
 * a recorder. Add, Remove and Clear replace the _sessions array under a lock, while Render, Find
 * and HasPlayingTracks iterate whichever array reference they read, so they do not see a list in
 * mid-change. In Render, each playing player renders into a shared scratch buffer and is scaled by
 * track gain times session master gain. The result is added to a per-session sum, which is metered
 * and then added to the destination.
 */
namespace StageMaster.Audio;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// 複数の <see cref="PlaybackSession"/> をミックスする (仕様書 §4.2)。
/// レンダースレッドは <see cref="IAudioSource.Render"/> 経由で読むだけで、
/// 追加・削除は排他して配列ごと書き換える。
/// </summary>
public sealed class Mixer : IAudioSource
{
    private const int InitialScratchFrames = 8192;

    public HwFormat Format { get; }

    public Recorder? Recorder { get; set; }

    public IReadOnlyList<PlaybackSession> Sessions => _sessions;

    public Mixer(HwFormat format)
    {
        Format = format;
        // Scratch buffers start at 8192 frames times at least one channel, e.g. 16384 floats for
        // stereo; Render grows them when a larger block arrives.
        var scratch = InitialScratchFrames * Math.Max(1, format.ChannelCount);
        _scratch = new float[scratch];
        _sessionScratch = new float[scratch];
    }

    public void Add(PlaybackSession session)
    {
        // Copy-on-write: a new array is built and then published, so a render already iterating
        // the old array is unaffected; adding the same session twice is not checked.
        using var gate = _gate.EnterScope();
        var old = _sessions;
        var copy = new PlaybackSession[old.Length + 1];
        old.AsSpan().CopyTo(copy);
        copy[old.Length] = session;
        _sessions = copy;
    }

    public void Remove(PlaybackSession session)
    {
        using (_gate.EnterScope())
        {
            // Removes every entry that references this session; session.Clear runs after the lock
            // is released.
            _sessions = _sessions.Where(s => !ReferenceEquals(s, session)).ToArray();
        }

        session.Clear();
    }

    public PlaybackSession? Find(string name)
    {
        foreach (var session in _sessions)
        {
            if (session.Name == name)
            {
                return session;
            }
        }

        return null;
    }

    public void Clear()
    {
        PlaybackSession[] removed;
        using (_gate.EnterScope())
        {
            // The old array is swapped out under the lock, and its sessions are cleared afterwards
            // without holding it.
            removed = _sessions;
            _sessions = [];
        }

        foreach (var session in removed)
        {
            session.Clear();
        }
    }

    /// <summary>
    /// 再生中のトラックが 1 つでもあるかどうか (音声出力仕様書 §4.2)。
    /// </summary>
    public bool HasPlayingTracks
    {
        get
        {
            foreach (var session in _sessions)
            {
                foreach (var player in session.PlayersSnapshot)
                {
                    if (player.IsPlaying)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public void Render(Span<float> destination, int frames)
    {
        var channels = Format.ChannelCount;
        var total = frames * channels;
        // Sessions are added into destination, so it is zeroed first; with no sessions, or nothing
        // playing, the output is silence.
        destination.Slice(0, total).Clear();

        if (_scratch.Length < total)
        {
            // Both buffers grow together because they are indexed over the same total; this
            // allocation happens on the render thread.
            _scratch = new float[total];
            _sessionScratch = new float[total];
        }

        var scratch = _scratch.AsSpan(0, total);
        var sessionSum = _sessionScratch.AsSpan(0, total);

        foreach (var session in _sessions)
        {
            sessionSum.Clear();
            var masterGain = session.MasterGainLinear;
            var touched = false;
            foreach (var player in session.PlayersSnapshot)
            {
                if (!player.IsPlaying)
                {
                    continue;
                }

                // produced may be fewer than frames; only those frames are mixed, and the rest of
                // sessionSum stays zero.
                var produced = player.Render(scratch, frames);
                if (produced <= 0)
                {
                    continue;
                }

                touched = true;
                var gain = player.Track.GainLinear * masterGain;
                for (var i = 0; i < produced * Format.ChannelCount; i++)
                {
                    sessionSum[i] += scratch[i] * gain;
                }
            }

            // A session whose players rendered nothing skips both metering and mixing, so its
            // master meter gets no input for this block.
            if (!touched)
            {
                continue;
            }

            // セッションマスターメーター (仕様書 §8.4): プレイヤー Gain とセッション Gain (master) を
            // 掛けた後のセッション合計を計測する。
            session.AccumulateMasterMeter(sessionSum, frames, channels);

            for (var i = 0; i < total; i++)
            {
                destination[i] += sessionSum[i];
            }
        }

        // The recorder receives the final mix after all sessions are summed.
        Recorder?.Capture(destination.Slice(0, total), frames, channels);
    }

    private float[] _scratch;
    private float[] _sessionScratch;
    private readonly Lock _gate = new();
    private volatile PlaybackSession[] _sessions = [];
}
