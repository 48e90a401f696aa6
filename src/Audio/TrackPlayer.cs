/*
 * Holds one track's transport state (position, started, paused, loop, reached-end) under a lock.
 * It copies frames from the track's prepared timeline buffer into device buffers on demand.
 * Transport calls and the audio thread's Render take the same lock, while metering and the end
 * notification happen after it is released. The end is reported once per run on the thread pool,
 * and PlaybackSession combines those reports across players.
 */
using System;
using System.Threading;
using Vortice.Mathematics;

namespace StageMaster.Audio;

/// <summary>
/// トラック 1 本の再生状態と、そのタイムラインの render 供給。
/// 再生位置はここが持ち、描画スレッドから Render で都度供給する
/// </summary>
public sealed class TrackPlayer
{
  /// <summary>メーター通知間隔（フレーム。約 33ms）</summary>
  public const int MeterIntervalFrames = MeterAccumulator.IntervalFrames;

  public AudioTrack Track { get; }
  /// <summary>メーター値の受け取り先（描画スレッドから呼ばれる）。蓄積状態は MeterAccumulator</summary>
  private readonly MeterAccumulator _meter = new();
  public Action<MeterInfo>? MeterCallback
  {
    get => _meter.Callback;
    set => _meter.Callback = value;
  }

  // 終端通知をスレッドプールで実行するための作業項目
  private readonly MeterAccumulator.WorkItem _eofWork;

  public TrackPlayer(AudioTrack track)
  {
    Track = track;
    // Built once, so Render can queue a prebuilt work item when the end is reached instead of
    // allocating a closure.
    _eofWork = new MeterAccumulator.WorkItem(() => EndOfFile?.Invoke());
  }

  private readonly Lock _gate = new();
  private int _position;
  private bool _started;
  private bool _paused;
  private bool _loop;
  private bool _reachedEnd;

  /// <summary>
  /// トラック終端に達したとき（ループ中は通知しない／一時停止・停止では通知しない）に 1 回だけ呼ばれる。
  /// 呼出はスレッドプールから行われる。複数プレイヤーは PlaybackSession が全プレイヤー終了時に
  /// 1 回だけ束ねて通知する
  /// </summary>
  public Action? EndOfFile { get; set; }

  /// <summary>再生位置（ファイルまたぎ連結タイムライン上のフレーム）</summary>
  public int PositionFrames { get { using (_gate.EnterScope()) return _position; } }

  /// <summary>再生位置（秒）。形式が未確定なら 0</summary>
  public double PositionSeconds
    => Track.Format is {} fmt && fmt.SampleRate > 0 ? PositionFrames / fmt.SampleRate : 0;

  public bool IsPaused { get { using (_gate.EnterScope()) return _paused; } }

  /// <summary>
  /// A paused, stopped or finished player is not playing, and PlaybackSession uses this to decide
  /// when every player is done.
  /// </summary>
  public bool IsPlaying { get { using (_gate.EnterScope()) return _started && !_paused && !_reachedEnd; } }

  /// <summary>fromFrame から再生開始</summary>
  /// <param name="startPaused">一時停止状態で開始する</param>
  /// <param name="loop">終端でタイムライン先頭へ折り返す</param>
  public void Play(int fromFrame = 0, bool startPaused = false, bool loop = false)
  {
    using (_gate.EnterScope())
    {
      _position = ClampFrame(fromFrame);
      _started = true;
      _paused = startPaused;
      _loop = loop;
      _reachedEnd = false;
      ResetMeter();
    }
  }

  public void Pause() { using (_gate.EnterScope()) _paused = true; }

  public void Resume()
  {
    using (_gate.EnterScope())
    {
      if (!_started) return;
      _paused = false;
    }
  }

  public void Seek(int frame)
  {
    using (_gate.EnterScope())
    {
      _position = ClampFrame(frame);
      // Seeking to the end while started and not looping marks the run finished here, so Render
      // raises no end notification for it.
      _reachedEnd = _position >= Track.TotalFrames && _started && !_loop;
      ResetMeter();
    }
  }

  public void Stop()
  {
    using (_gate.EnterScope())
    {
      _position = 0;
      _started = false;
      _paused = false;
      _reachedEnd = false;
      ResetMeter();
    }
  }

  /// <summary>
  /// destination へ frames 分を書き込み、書き込んだフレーム数を返す（描画スレッドから呼ばれる）。
  /// 終端到達の通知はスレッドプールへ回す
  /// </summary>
  internal int Render(Span<float> destination, int frames)
  {
    int filled;
    bool endReached;
    using (_gate.EnterScope())
    {
      // 出力先を無音で初期化する
      destination.Slice(0, frames * ChannelCount).Clear();
      filled = _started && !_paused && !_reachedEnd
        ? RenderLocked(destination, frames)
        : 0;
      // Only the first call that finds the position at the end sees this as true, because
      // _reachedEnd is set straight after.
      endReached = _started && !_paused && !_loop && !_reachedEnd && _position >= Track.TotalFrames;
      if (endReached) _reachedEnd = true;
    }
    if (filled > 0) _meter.Accumulate(destination, filled, ChannelCount);
    // Raised on a pool thread outside the lock, so handlers run neither on the audio thread nor
    // while _gate is held.
    if (endReached && EndOfFile != null) ThreadPool.UnsafeQueueUserWorkItem(_eofWork, preferLocal: false);
    return filled;
  }

  /// <summary>ロック保持中に render 内容を詰める（書き込むフレーム数を返す）</summary>
  private int RenderLocked(Span<float> destination, int frames)
  {
    float[]? raw = Track.TimelineBuffer;
    int availableFrames = Track.TotalFrames;
    if (raw == null || availableFrames <= 0) return 0;
    int ch = ChannelCount;
    int filled = 0;
    while (filled < frames)
    {
      if (_position >= availableFrames)
      {
        if (!_loop) break;
        _position = 0; // ループはタイムライン先頭へ折り返す
      }
      // For example, with 1000 frames, position 900 and 256 requested, 100 frames are copied
      // first. Looping then wraps to 0 and copies 156 more, leaving the position at 156. Without
      // looping the loop stops at 100.
      int chunk = Math.Min(frames - filled, availableFrames - _position);
      raw.AsSpan(_position * ch, chunk * ch).CopyTo(destination.Slice(filled * ch));
      _position += chunk;
      filled += chunk;
    }
    return filled;
  }

  /// <summary>デバイス形式のチャンネル数（未確定時は 0）</summary>
  private int ChannelCount => Track.Format?.ChannelCount ?? 0;

  /// <summary>メーター蓄積のリセット</summary>
  private void ResetMeter() => _meter.Reset();

  private int ClampFrame(int frame) => Math.Clamp(frame, 0, Track.TotalFrames);
}
