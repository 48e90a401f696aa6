using Vortice.DirectWrite;

namespace StageMaster.Telop;

/// <summary>
/// 解決済みの字体。ファミリー名・太さ・スタイル・幅とemメトリクスを持つ。
/// </summary>
/// <param name="Ascent">em単位の上端（DesignUnitsPerEmで割った値）。</param>
/// <param name="Descent">em単位の下端（DesignUnitsPerEmで割った値）。</param>
internal sealed record TelopFace(
    string FamilyName,
    FontWeight Weight,
    FontStyle Style,
    FontStretch Stretch,
    float Ascent,
    float Descent);
