/*
 * Fans each transport call (play, pause, resume, stop, seek, gain) out to a set of TrackPlayer
 * instances that share one timeline. The player list is an array that is replaced whole under a
 * lock, so the render loop and the getters read a snapshot without locking. Each player reports
 * its end through OnTrackEnded, which raises EndOfFile once no player is still playing. Play,
 * Stop, Seek and Clear re-arm that one-shot notification.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Vortice.Mathematics;

namespace StageMaster.Audio;

/// <summary>
/// 1 つのタイムラインに沿った再生集合。波形エディタの再生（1 トラック）と
/// 全トラック再生（ミキサー：複数トラック）を、デバイス出力側は同一の契約で扱う。
/// マスターゲインとマスターメーターもセッション単位で持つ。
/// </summary>
public sealed class PlaybackSession
{
  public string Name { get; }
  private readonly Lock _gate = new();
  /// <summary>
  /// Never changed in place: writers build a new array under _gate and swap it in, so a reader that
  /// copies the field once sees a consistent list.
  /// </summary>
  private volatile TrackPlayer[] _players = [];

  // マスターメーターの蓄積状態
  private readonly MeterAccumulator _masterMeter = new();

  private float _masterGainDb;
  /// <summary>マスターゲイン（dB、-60〜+12）</summary>
  public float MasterGainDb
  {
    get => _masterGainDb;
    set => _masterGainDb = Math.Clamp(value, AudioTrack.MinGainDb, AudioTrack.MaxGainDb);
  }
  /// <summary>マスターゲインをリニア倍率に変換したもの</summary>
  public float MasterGainLinear => MathF.Pow(10f, _masterGainDb / 20f);

  // EndOfFile を 1 回だけ通知するためのフラグ
  private int _eofSent;
  /// <summary>再生中のプレイヤーがすべて終端に達したときに 1 回だけ通知</summary>
  public Action? EndOfFile { get; set; }

  /// <summary>マスター出力レベルの受け取り先</summary>
  public Action<MeterInfo>? MasterMeterCallback
  {
    get => _masterMeter.Callback;
    set => _masterMeter.Callback = value;
  }

  /// <summary>マスターベッドのメーター蓄積（呼出契約は MeterAccumulator.Accumulate）</summary>
  internal void AccumulateMasterMeter(ReadOnlySpan<float> mixed, int frames, int channelCount)
    => _masterMeter.Accumulate(mixed, frames, channelCount);

  public PlaybackSession(string name) => Name = name;

  public IReadOnlyList<TrackPlayer> Players => _players;
  /// <summary>Render ループ用のスナップショット（割り当てなし）</summary>
  internal TrackPlayer[] PlayersSnapshot => _players;

  /// <summary>最長のプレイヤーの秒数</summary>
  public double Duration
  {
    get
    {
      var players = _players;
      double d = 0;
      foreach (var p in players) d = Math.Max(d, p.Track.Duration);
      return d;
    }
  }

  /// <summary>再生位置（秒）。全プレイヤー中の最大値を代表値とする</summary>
  public double PositionSeconds
  {
    get
    {
      var players = _players;
      double pos = 0;
      foreach (var p in players) pos = Math.Max(pos, p.PositionSeconds);
      return pos;
    }
  }

  /// <summary>プレイヤー追加。準備（Prepare）は完了済みである前提</summary>
  public TrackPlayer Add(AudioTrack track)
  {
    var player = new TrackPlayer(track) { EndOfFile = OnTrackEnded };
    using (_gate.EnterScope())
    {
      var p = _players;
      // Copy-on-write: the new array is one slot longer, so a render thread still iterating the
      // old snapshot is not disturbed.
      var array = new TrackPlayer[p.Length + 1];
      Array.Copy(p, array, p.Length);
      array[p.Length] = player;
      _players = array;
    }
    return player;
  }

  /// <summary>ID 指定でプレイヤーを取得</summary>
  public TrackPlayer? Find(int trackId)
  {
    foreach (var p in _players)
      if (p.Track.Id == trackId) return p;
    return null;
  }

  /// <summary>全プレイヤーを停止し、準備状態を解放して一覧から外す</summary>
  public void Clear()
  {
    TrackPlayer[] removed;
    using (_gate.EnterScope())
    {
      // The list is detached and the end flag re-armed under the lock. The players are then
      // stopped and their prepared data released outside it, which keeps the lock short.
      removed = _players;
      _players = [];
      _eofSent = 0;
    }
    foreach (var p in removed)
    {
      p.Stop();
      p.Track.Release();
    }
  }

  /// <summary>time（秒）から再生する</summary>
  public void Play(double time = 0, bool startPaused = false, bool loop = false)
  {
    Volatile.Write(ref _eofSent, 0);
    foreach (var p in _players) p.Play(ToFrame(p, time), startPaused, loop);
  }

  public void Pause()
  {
    foreach (var p in _players) p.Pause();
  }

  public void Resume()
  {
    foreach (var p in _players) p.Resume();
  }

  public void Stop()
  {
    Volatile.Write(ref _eofSent, 0);
    foreach (var p in _players) p.Stop();
  }

  public void Seek(double time)
  {
    Volatile.Write(ref _eofSent, 0);
    foreach (var p in _players) p.Seek(ToFrame(p, time));
  }

  /// <summary>全トラックのゲイン（dB）を一括設定</summary>
  public void SetGainAll(float gainDb)
  {
    foreach (var p in _players) p.Track.GainDb = gainDb;
  }

  private static int ToFrame(TrackPlayer player, double time)
  {
    // Each player converts seconds with its own track's sample rate, so 1.5 s at 48000 Hz is frame
    // 72000. An unknown format or a rate of zero or less maps to frame 0.
    if (player.Track.Format is not {} format || format.SampleRate <= 0) return 0;
    return (int)(time * format.SampleRate);
  }

  /// <summary>プレイヤーの自然終了。再生中のプレイヤーが残っていなければ 1 回だけ通知する</summary>
  private void OnTrackEnded()
  {
    // Runs on a thread-pool thread once per player that ends. A paused or stopped player does not
    // count as playing, and an empty list raises nothing.
    var players = _players;
    if (players.Length == 0) return;
    foreach (var p in players)
      if (p.IsPlaying) return;
    // Several players can end at once, so the compare-exchange lets only the first caller that
    // finds none playing raise EndOfFile until _eofSent is reset.
    if (Interlocked.CompareExchange(ref _eofSent, 1, 0) == 0) EndOfFile?.Invoke();
  }
}
