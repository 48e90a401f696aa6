/*
 * Holds the export request as plain settable objects. The audio and video stages read these
 * objects. OpacityAt is the only behaviour, giving a telop's fade-in and fade-out opacity at a
 * given second.
 */
using System;
using StageMaster.Cli;
using StageMaster.Telop;

namespace StageMaster.Export;

/// <summary>エクスポートの指定（CLI／サーバーから渡される）。</summary>
public sealed class ExportVideoSpec
{
    /// <summary>元動画ファイル。</summary>
    public string Video { get; set; } = "";

    /// <summary>出力動画ファイル。</summary>
    public string Output { get; set; } = "";

    /// <summary>編集モデルの区間（出力順）。</summary>
    public ExportSegmentSpec[]? Segments { get; set; }

    /// <summary>元音声の調整。null は既定（0 dB・オン）。</summary>
    public ExportOriginalAudioSpec? OriginalAudio { get; set; }

    /// <summary>マスター音声。</summary>
    public ExportMasterSpec? Master { get; set; }

    /// <summary>
    /// ミックスバスのトラック定義。
    /// トラックが無いときは <see cref="Master"/> を使う。
    /// </summary>
    public MixSpec? Mix { get; set; }

    /// <summary>出力する動画コーデック。</summary>
    public string? VideoCodec { get; set; }

    /// <summary>動画の目標ビットレート（bps）。</summary>
    public int? VideoBitrate { get; set; }

    /// <summary>動画ビットレートの下限（Mbps）。</summary>
    public double? VideoMinMbps { get; set; }

    /// <summary>音声のビットレート（bps）。</summary>
    public int? AudioBitrate { get; set; }

    /// <summary>出力キャンバスの幅。</summary>
    public int? Width { get; set; }

    /// <summary>出力キャンバスの高さ。</summary>
    public int? Height { get; set; }

    /// <summary>レターボックスの背景色（`#RRGGBB`）。</summary>
    public string? Background { get; set; }

    /// <summary>テロップのトラックの並び。</summary>
    public ExportTelopTrack[]? Telops { get; set; }

    /// <summary>AI クリップの明細。</summary>
    public ExportClipSpec[]? Clips { get; set; }

    /// <summary>ページごとの編集モデル。</summary>
    public ExportPageSpec[]? Pages { get; set; }
}

/// <summary>AI クリップの明細 1 件。</summary>
public sealed class ExportClipSpec
{
    /// <summary>
    /// Path of the clip's media file.
    /// </summary>
    public string File { get; set; } = "";

    public bool? Still { get; set; }
    public double Start { get; set; }
    public double Duration { get; set; }

    /// <summary>このクリップの区間列。</summary>
    public ExportSegmentSpec[]? Segments { get; set; }
}

/// <summary>1 ページぶんの編集モデル。</summary>
public sealed class ExportPageSpec
{
    /// <summary>
    /// The clips on this page, using the same entry shape as the top-level list.
    /// </summary>
    public ExportClipSpec[]? Clips { get; set; }

    /// <summary>このページのミックス。</summary>
    public MixSpec? Mix { get; set; }

    /// <summary>このページ固有のテロップ。</summary>
    public ExportTelopTrack[]? Telops { get; set; }

    /// <summary>ページ背景（`#RRGGBB`）。</summary>
    public string? Background { get; set; }
}

/// <summary>編集モデルの区間 1 件（元動画基準・秒）。</summary>
public sealed class ExportSegmentSpec
{
    /// <summary>
    /// Both values are nullable. Callers decide what a missing value means.
    /// </summary>
    public double? In { get; set; }
    public double? Out { get; set; }
    public bool? Mute { get; set; }
}

/// <summary>元音声の調整。</summary>
public sealed class ExportOriginalAudioSpec
{
    /// <summary>
    /// In decibels. ExportAudio turns null into 0 dB, a factor of 1.
    /// </summary>
    public float? Gain { get; set; }
    /// <summary>
    /// True makes ExportAudio skip opening the original audio track entirely.
    /// </summary>
    public bool? Mute { get; set; }
}

/// <summary>
/// マスター音声の指定 — ファイルを編集済み動画上の位置（<see cref="Offset"/>）に置く。
/// </summary>
public sealed class ExportMasterSpec
{
    /// <summary>マスターファイルのパス。</summary>
    public string File { get; set; } = "";

    /// <summary>開始位置（秒・負の値は 0 として扱う）。</summary>
    public double? Offset { get; set; }

    /// <summary>音量（dB）。</summary>
    public float? Gain { get; set; }
}

/// <summary>テロップのトラック 1 本。</summary>
public sealed class ExportTelopTrack
{
    /// <summary>
    /// Defaults to an empty array, so a track that omits its clips can be iterated without a null
    /// check.
    /// </summary>
    public ExportTelopClip[] Clips { get; set; } = [];
}

/// <summary>
/// テロップの時間配置 1 件（秒）。<see cref="OpacityAt"/> はフェードイン・
/// フェードアウトを含めた不透明度を返す。
/// </summary>
public sealed class ExportTelopClip
{
    /// <summary>
    /// Telop start, in seconds.
    /// </summary>
    public double Start { get; set; }
    /// <summary>
    /// Telop end, in seconds. The telop is hidden from this instant on.
    /// </summary>
    public double End { get; set; }
    /// <summary>
    /// Length of the linear fade-in, in seconds. A null or non-positive value means no fade.
    /// </summary>
    public double? SlowInSeconds { get; set; }
    /// <summary>
    /// Length of the linear fade-out before End, in seconds. A null or non-positive value means no
    /// fade.
    /// </summary>
    public double? SlowOutSeconds { get; set; }
    public TelopStyle? Telop { get; set; }

    /// <summary>t（秒）での不透明度（0..1）。</summary>
    public double OpacityAt(double t)
    {
        double sinceStart = t - Start;
        double untilEnd = End - t;
        // Hidden before Start and at or after End. Start itself is visible.
        if (sinceStart < 0 || untilEnd <= 0) return 0;
        double opacity = 1;
        // Where the two fades overlap, the lower value wins. Example: Start 2, End 6, SlowIn 1,
        // SlowOut 2, t=5: fade-in gives 3, fade-out gives 0.5, so the result is 0.5.
        if (SlowInSeconds is > 0) opacity = Math.Min(opacity, sinceStart / SlowInSeconds.Value);
        if (SlowOutSeconds is > 0) opacity = Math.Min(opacity, untilEnd / SlowOutSeconds.Value);
        return Math.Clamp(opacity, 0, 1);
    }
}
