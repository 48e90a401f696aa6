/*
 * Renders a set of tracks offline into one interleaved float buffer. ComputeHwChannels sizes the
 * bus from the channel maps, the source channel counts and pan use. Mix then prepares each track
 * at that width and adds it into a buffer that grows to fit the longest track. It releases each
 * track before expanding the next. For stereo output, even bus channels fold into L and odd ones
 * into R.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StageMaster.Diagnostics;

namespace StageMaster.Audio;

/// <summary>書き出しミックスの結果</summary>
public sealed record MixdownResult(int Channels, double Duration, float Peak);

/// <summary>
/// トラック群（セッション）から書き出し用のミックス波形を合成する。
/// 合成バスの幅はトラックのチャンネル割り当て・素材チャンネル数・パン設定から決め、
/// 再生側と同じ Prepare で各トラックを展開してから加算する。
/// ステレオ書き出しでは偶数チャンネルを L、奇数チャンネルを R に畳み込む。
/// </summary>
public static class TrackMixdown
{
  public const double SampleRate = 48000.0;
  // モノ素材を L/R 両方へ置くときのゲイン
  private const float MonoToBothGain = 0.70710678f; // 1/√2 (-3dB)
  public sealed record Input(AudioTrack Track, IReadOnlyList<FileSegment> Segments);

  // 書き出しミックスの波形（interleaved サンプル・チャンネル数・フレーム数）
  public sealed record Mixed(float[] Samples, int Channels, int Frames);

  /// <summary>合成バスの出力チャンネル幅</summary>
  public static int ComputeHwChannels(IReadOnlyList<Input> inputs, Func<string, int> probeChannels)
  {
    // Tracks the highest zero-based bus index, and the channel count is that plus one. A map of
    // [0,3] gives 4 channels, an unmapped 6-channel file gives 6, and no inputs gives 2.
    int maxHw = 1;
    bool anyPan = false;
    foreach (var input in inputs)
    {
      var track = input.Track;
      int maxMedia = 0; // セグメント素材の最大チャンネル数
      foreach (var seg in input.Segments)
        maxMedia = Math.Max(maxMedia, probeChannels(seg.FilePath));
      if (track.ChannelMap is int[] map)
        foreach (int ch in map) maxHw = Math.Max(maxHw, ch);
      else
        maxHw = Math.Max(maxHw, maxMedia - 1);
      if (track.PanKeyframes.Count > 0)
      {
        anyPan = true;
        // The back pair occupies the start index and the one after it, so a start of 4 needs index
        // 5 and a 6-channel bus.
        if (track.PanBackChannelStart is int back) maxHw = Math.Max(maxHw, back + 1);
      }
    }
    // パンを使うトラックがあれば最低 4ch、なければ最低 2ch
    return Math.Max(maxHw + 1, anyPan ? 4 : 2);
  }

  /// <summary>
  /// トラック群（セッション）+マスターゲイン（dB）を合成した書き出し波形を作る
  /// （再生側と同じ Prepare 経由の振り分けで合成する。合成バスの幅は ComputeHwChannels）
  /// </summary>
  public static Mixed Mix(IReadOnlyList<Input> inputs, float masterGainDb,
    bool stereo, IAudioFileReader reader, Func<string, int> probeChannels)
  {
    int hw = ComputeHwChannels(inputs, probeChannels);
    // プロセス既定ではなくミックスの出力チャンネル幅で Prepare する
    var format = new HwFormat(hw, SampleRate);
    int outCh = stereo ? 2 : hw;
    float master = MathF.Pow(10f, masterGainDb / 20f);

    var frames = Array.Empty<float>();
    int totalFrames = 0;
    foreach (var input in inputs)
    {
      var track = input.Track;
      var segments = input.Segments;
      track.Prepare(segments, format, reader);
      float[]? raw = track.TimelineBuffer;
      int n = track.TotalFrames;
      if (raw == null || n == 0) { track.Release(); continue; }
      if (n > totalFrames)
      {
        // Array.Resize keeps the sums already added and zero-fills the new tail, so every track
        // stays aligned at frame 0.
        Array.Resize(ref frames, n * outCh);
        totalFrames = n;
      }
      float gain = track.GainLinear * master;
      if (!stereo)
      {
        for (int f = 0; f < n; f++)
        {
          // Without stereo folding outCh equals hw, so the bus channels copy straight across.
          int src = f * hw;
          int dst = f * outCh;
          for (int c = 0; c < hw; c++) frames[dst + c] += raw[src + c] * gain;
        }
      }
      else
      {
        // パンありは偶数/奇数チャンネルをそれぞれパワー合算、
        // なしは単純加算（全セグメントがモノ素材なら L/R 両方に -3dB で置く）
        bool hasPan = track.PanKeyframes.Count > 0;
        // Decided once per track: any pan, or any segment with more than one channel, keeps the
        // plain L/R split.
        bool collapseSingleChannel = !hasPan && segments.All(s => probeChannels(s.FilePath) == 1);
        for (int f = 0; f < n; f++)
        {
          int src = f * hw;
          float l = 0, r = 0;
          if (hasPan)
          {
            double l2 = 0, r2 = 0, lt = 0, rt = 0;
            for (int c = 0; c < hw; c++)
            {
              float sample = raw[src + c];
              if ((c & 1) == 0) { lt += sample; l2 += sample * sample; }
              else { rt += sample; r2 += sample * sample; }
            }
            // The power sum keeps the level of one signal spread over several channels, taking the
            // sign of their plain sum. For example, 0.3 and 0.4 on channels 0 and 2 give L = 0.5
            // rather than 0.7.
            l = (float)(Math.Sign(lt) * Math.Sqrt(l2));
            r = (float)(Math.Sign(rt) * Math.Sqrt(r2));
          }
          else
          {
            for (int c = 0; c < hw; c++)
            {
              if ((c & 1) == 0) l += raw[src + c];
              else r += raw[src + c];
            }
            // モノ素材は L/R 両方に -3dB で配置する
            if (collapseSingleChannel) l = r = (l + r) * MonoToBothGain;
          }
          frames[f * 2]     += l * gain;
          frames[f * 2 + 1] += r * gain;
        }
      }
      // Frees the prepared buffer before the next track is expanded.
      track.Release();
    }
    Log.D($"[Mixdown] {inputs.Count} tracks -> {outCh}ch {totalFrames} frames");
    return new Mixed(frames, outCh, totalFrames);
  }
}
