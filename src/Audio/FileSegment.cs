/*
 * Describes one cut of an audio file on a track: in and out points, edge gains, fade lengths and
 * silent padding, in seconds or dB. AudioTrack validates these values and converts them to frames
 * at the hardware rate.
 */
using StageMaster.Audio;

namespace StageMaster.Audio
{
    /// <summary>
    /// In点/Out点で切り出す1音声ファイル。
    /// Gainはトラック全体に掛かるので、ここには持たない。
    /// </summary>
    public sealed record FileSegment
    {
        /// <summary>
        /// Passed unchanged to IAudioFileReader.Read; only its file-name part appears in log lines.
        /// </summary>
        public required string FilePath { get; init; }
        /// <summary>切り出し開始（ファイル内秒）。0以上。</summary>
        public double InTime { get; init; }
        /// <summary>切り出し終端（ファイル内秒）。nullは「ファイル末尾」。</summary>
        public double? OutTime { get; init; }
        /// <summary>In点直後のgain(dB)。nullは0dB扱い（本編カーブでは OutGainDb で補う）。</summary>
        public float? InGainDb { get; init; }
        /// <summary>Out点直前のgain(dB)。nullは0dB扱い（本編カーブでは InGainDb で補う）。</summary>
        public float? OutGainDb { get; init; }
        /// <summary>In点から始まるFadeIn時間（秒）。</summary>
        public double FadeInTime { get; init; }
        /// <summary>Out点から遡るFadeOut指定。Out点が変わっても追従する論理位置。</summary>
        public double FadeOutTime { get; init; }
        /// <summary>先頭無音時間（秒）。セグメントの先頭側に足す無音。</summary>
        public double PreTime { get; init; }
        /// <summary>末尾無音時間（秒）。セグメントの末尾側に足す無音。</summary>
        public double PostTime { get; init; }
    }
}
