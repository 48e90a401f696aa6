/*
 * Describes the hardware output format and a decoded interleaved sample buffer, deriving frame
 * count and duration from its length, channel count and rate.
 */
namespace StageMaster.Audio
{
    /// <summary>
    /// 出力フォーマット情報。
    /// </summary>
    public readonly record struct HwFormat(int ChannelCount, double SampleRate);
    /// <summary>
    /// 読み込んだ音声データ（インターリーブ）。
    /// </summary>
    public sealed record AudioFileData(float[] Samples, int ChannelCount, double SampleRate)
    {
        /// <summary>
        /// Integer division drops any trailing partial frame; for example, 10 samples on 3 channels
        /// give 3 frames.
        /// </summary>
        public int FrameCount => ChannelCount > 0 ? Samples.Length / ChannelCount : 0;
        public double Duration => SampleRate > 0 ? FrameCount / SampleRate : 0;
    }
}
