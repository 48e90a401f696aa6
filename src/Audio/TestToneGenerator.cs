/*
 * Writes a 16-bit PCM WAVE file in which channel N carries only a sine at Frequency(N), with a
 * linear fade at each end, and lists those per-channel frequencies as text lines for the caller to
 * print.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StageMaster.Audio;

/// <summary>
/// テスト用チャンネル別単一周波数トーン生成。
/// チャンネル N の周波数は {(N+1)×200} Hz（ch0=200Hz / ch1=400Hz / …）、16bit WAVE・
/// 48kHz、各チャンネルに独立した単一周波数正弦波を生成する
/// （聴感上のレベル最適化は行わない。端には 50ms のフェードイン/
/// アウトを付ける）。依存ゼロの自前 WAVE ライター
/// </summary>
public static class TestToneGenerator
{
	public const int SampleRate = 48000;
	public const int MaxChannels = 20;

	/// <summary>チャンネル（0 始まり）の周波数（Hz）。{(CH+1)×200}</summary>
	public static double Frequency(int channel) => (channel + 1) * 200.0;

	/// <summary>
	/// チャンネル別トーン WAVE を生成する。channels は 1〜20。
	/// 各チャンネルに対応する Frequency(ch) の正弦波をそのチャンネルのみに載せる
	/// （ch0=200Hz / ch1=400Hz / ch2=600Hz …。20ch = 200〜4000Hz）
	/// </summary>
	public static void Generate(int channels, double duration, string outputPath)
	{
		if (channels < 1 || channels > MaxChannels)
			throw new ArgumentOutOfRangeException(nameof(channels), channels, $"チャンネル数は 1〜{MaxChannels} の範囲で指定してください");
		// Duration is truncated to whole frames, so 0.00001 s gives 0 frames and is rejected.
		var totalFrames = (int)(SampleRate * duration);
		if (totalFrames <= 0)
			throw new ArgumentOutOfRangeException(nameof(duration), duration, "秒数は 0 より大きい値を指定してください");

		int bytesPerFrame = channels * 2;
		int byteRate = SampleRate * bytesPerFrame;
		int dataSize = totalFrames * bytesPerFrame;
		// フェードイン/アウトのフレーム数
		int fadeFrames = 2400;
		var samples = new short[totalFrames * channels]; // インターリーブ済みサンプル
		for (int ch = 0; ch < channels; ch++)
		{
			double freq = Frequency(ch);
			// Phase step in radians per frame; at 200 Hz one cycle spans 240 frames.
			double w = 2.0 * Math.PI * freq / SampleRate;
			for (int i = 0; i < totalFrames; i++)
			{
				double env = 0.7; // 0.7=ヘッドルーム
				// The 2400-frame fade is 50 ms at 48000 Hz. The envelope ramps linearly from 0 at
				// frame 0 to full at frame 2400 and back down toward 0 at the last frame. It is
				// scaled by the 0.7 headroom, so the peak sample is about 22937.
				if (i < fadeFrames) env *= (double)i / fadeFrames;
				else if (i > totalFrames - fadeFrames)
					env *= (double)(totalFrames - i) / fadeFrames;
				samples[i * channels + ch] = (short)(env * 32767.0 * Math.Sin(w * i));
			}
		}

		using var fs = File.Create(outputPath);
		using var bw = new BinaryWriter(fs);
		bw.Write("RIFF"u8);
		// The RIFF chunk size counts everything after this field: the 36 remaining header bytes
		// plus the sample data.
		bw.Write((uint)(36 + dataSize));
		bw.Write("WAVE"u8);
		bw.Write("fmt "u8);
		bw.Write(16u); // fmtサイズが16byte
		bw.Write((ushort)1); // PCM
		bw.Write((ushort)channels);
		bw.Write((uint)SampleRate);
		bw.Write((uint)byteRate);
		bw.Write((ushort)bytesPerFrame);
		bw.Write((ushort)16);
		bw.Write("data"u8);
		bw.Write((uint)dataSize);

		// Copies the interleaved shorts' bytes as they lie in memory, two bytes per sample, into
		// the data chunk.
		var bytes = new byte[samples.Length * 2];
		Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
		bw.Write(bytes);
	}

	/// <summary>
	/// 生成結果サマリ（純関数。標準出力への書き込みは呼び出し側）
	/// </summary>
	public static IEnumerable<string> DescribeGeneration(int channels, double duration, string outputPath)
	{
		yield return $"[Generate] {channels}ch × {duration}秒 @ {SampleRate}Hz  16bit PCM";
		yield return "[Generate] チャンネル別周波数:";
		for (int ch = 0; ch < channels; ch++)
			yield return $"  ch{ch} → {(int)Frequency(ch),4}Hz";

		yield return "[Generate] 出力: " + outputPath;
	}
}
