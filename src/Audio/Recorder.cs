using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace StageMaster.Audio;

/// <summary>
/// トラック別の録音。録音中は HW 各出力チャンネルを 24bit（PCM WAVE）の
/// チャンネル別単独ファイルへ書き出す。
/// ファイル I/O はリアルタイム呼出元を詰まらせないよう専用スレッドへオフロードする。
/// </summary>
public sealed class Recorder : IDisposable
{
  private readonly Thread _ioThread;

  /// <summary>
  /// Volatile so Capture on the real-time thread sees a null or fully built array without taking
  /// the Start/Stop lock.
  /// </summary>
  private volatile WaveFileWriter[]? _writers;
  private string[]? _paths;
  // Start/Stop の直列化専用
  private readonly Lock _startStopGate = new();
  // Capture の書き込み予約と Stop の _writers 解除を直列化する（短く保持するだけ）
  private readonly Lock _enqueueGate = new();
  // ファイル I/O はリアルタイムスレッドから直接行わず、専用の I/O スレッドがキューを消化する
  private readonly BlockingCollection<Action> _ioQueue = new();

  public Recorder()
  {
    _ioThread = new Thread(RunIoLoop) { IsBackground = true, Name = "recording-io" };
    _ioThread.Start();
  }

  public bool IsRecording => _writers != null;

  /// <summary>
  /// 録音開始（HW 各出力チャンネルを個別 WAV に）。
  /// 32bit フロートだとサイズが大きくなるため 24bit で記録する
  /// </summary>
  public string[] Start(string folder, int channelCount, int sampleRate)
  {
    using (_startStopGate.EnterScope())
    {
      // 録音中に再 Start された場合は旧録音を先に確定する
      StopLocked();
      Directory.CreateDirectory(folder);
      var waveFormat = new WaveFormat(sampleRate, bits: 24, channels: 1);
      var writers = new WaveFileWriter[channelCount];
      var paths = new string[channelCount];
      try
      {
        for (int ch = 0; ch < channelCount; ch++)
        {
          string path = Path.Combine(folder, $"ch{ch + 1:00}.wav");
          writers[ch] = new WaveFileWriter(path, waveFormat);
          paths[ch] = path;
        }
      }
      catch
      {
        // Writers created before the failure are closed so no file handles leak; unfilled slots
        // are null.
        foreach (var w in writers) w?.Dispose();
        throw;
      }
      _paths = paths;
      // Published last so Capture never sees a partially filled writers array.
      _writers = writers; // 反映を最後にし、書き出しはファイル生成完了後に開始する
      Diagnostics.Log.D($"[Recorder] Recording started: {channelCount}ch -> {folder}");
      return paths;
    }
  }

  /// <summary>録音停止・確定</summary>
  public string[] Stop()
  {
    using (_startStopGate.EnterScope()) return StopLocked();
  }

  // _startStopGate 保持中に呼ぶこと（Start の旧録音クローズと外部 Stop の双方から使う）
  private string[] StopLocked()
  {
    var writers = _writers;
    var paths = _paths;
    // Cleared under the gate Capture holds while it enqueues, so every write that saw the writers
    // is queued before the marker below.
    using (_enqueueGate.EnterScope()) _writers = null;
    _paths = null; // 以降のキャプチャからの書き込みを止める
    if (writers == null || paths == null) return [];
    // 残りキューの消化後に WAV をクローズする
    var done = new ManualResetEventSlim();
    // The marker runs after every write queued earlier, so disposing the writers afterwards cannot
    // race with a pending write.
    _ioQueue.Add(() => { done.Set(); });
    done.Wait();
    foreach (var w in writers) w.Dispose();
    Diagnostics.Log.D($"[Recorder] Recording stopped: {paths.Length} files");
    return paths;
  }

  /// <summary>
  /// キャプチャ素材（interleaved float）を録音へ渡す
  /// （書き出し本体は I/O スレッドで実行する）。
  /// 録音中でない場合は何もしない
  /// </summary>
  public void Capture(ReadOnlySpan<float> interleaved, int frames, int channelCount)
  {
    using var scope = _enqueueGate.EnterScope();
    var writers = _writers;
    if (writers == null || frames <= 0) return;
    EnqueueWrite(writers, interleaved, frames, channelCount);
  }

  private void EnqueueWrite(
    WaveFileWriter[] writers, ReadOnlySpan<float> interleaved, int frames, int channelCount)
  {
    // 受けとったスパンは呼出後に再利用されるため、その場でチャンネル別の配列へ詰め替える
    int chCount = Math.Min(writers.Length, channelCount);
    // The span is only valid during the call, so samples are copied out now; writing happens later
    // on the I/O thread.
    var perChannel = new float[chCount][];
    for (int ch = 0; ch < chCount; ch++)
    {
      var samples = new float[frames];
      for (int k = 0; k < frames; k++) samples[k] = interleaved[k * channelCount + ch];
      perChannel[ch] = samples;
    }
    _ioQueue.Add(() =>
    {
      for (int ch = 0; ch < perChannel.Length; ch++)
      {
        try
        {
          writers[ch].WriteSamples(perChannel[ch], 0, perChannel[ch].Length);
        }
        catch (Exception ex)
        {
          // A failed write is logged and the remaining channels still get their block.
          Diagnostics.Log.D("[Recorder] Recording write failed: " + ex.Message);
        }
      }
    });
  }

  /// <summary>
  /// I/O スレッドの本体。キューが CompleteAdding され空になるまで各アクションを実行する
  /// </summary>
  private void RunIoLoop()
  {
    foreach (var action in _ioQueue.GetConsumingEnumerable()) action();
  }

  /// <summary>録音を確定し、I/O スレッドを終了させる</summary>
  public void Dispose()
  {
    // Stop runs before CompleteAdding because StopLocked must still enqueue its drain marker.
    Stop();
    _ioQueue.CompleteAdding();
  }
}
