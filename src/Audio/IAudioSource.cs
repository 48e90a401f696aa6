namespace StageMaster.Audio;

/// <summary>
/// 出力が引く音声ソース。
/// </summary>
public interface IAudioSource
{
    /// <summary>
    /// Layout of the samples Render writes into destination.
    /// </summary>
    HwFormat Format { get; }

    /// <summary>
    /// <paramref name="destination"/> にインターリーブの float(IEEE 754 32bit) PCM を
    /// 先頭から <paramref name="frames"/> フレーム分書く。
    /// </summary>
    void Render(Span<float> destination, int frames);
}
