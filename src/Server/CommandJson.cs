/*
 * Plain property bags that System.Text.Json fills from one NDJSON command line. Apart from
 * Command, Segments and Keyframes, every member is nullable, so an omitted key stays null and the
 * consumer applies the default noted beside it. A command carries a name and optional session,
 * time, track and gain. For loading it also carries a track list, in which each TrackJson holds
 * gain, fade settings, a channel map, optional pan keyframes and its file segments. Only
 * SegmentJson.In names its JSON key explicitly; the other keys follow whatever naming policy the
 * deserializer is given.
 */
using System.Text.Json.Serialization;

namespace StageMaster.Server;

/// <summary>NDJSONで受け取るコマンド。時刻はすべて秒単位。</summary>
public sealed class CommandJson
{
    /// <summary>
    /// Defaults to an empty string, so a command line without this key yields "" rather than null.
    /// </summary>
    public string Command { get; set; } = "";
    public string? Session { get; set; }
    public double? Time { get; set; }
    public int? Track { get; set; }
    public float? Gain { get; set; }
    public TrackJson[]? Tracks { get; set; }
    public float? MasterGain { get; set; }        // 省略時1.0
    public int? Id { get; set; }                  // playFile/stopFile/stopFileWithFadeの対象
    public bool? Paused { get; set; }             // 一時停止状態で開始するか
    public bool? Loop { get; set; }               // ループ再生するか
    public string? Folder { get; set; }           // 再生ファイルの基準フォルダ
}

public sealed class TrackJson
{
    public float? Gain { get; set; }              // 省略時1.0
    public string? Fade { get; set; }             // "none" | "with-previous"(省略時none)
    public string? FadeInCurve { get; set; }      // 明示曲線(省略時Fadeから決まる)
    public string? FadeOutCurve { get; set; }
    public int[]? ChannelMap { get; set; }        // 0始まり、省略時identity
    public PanJson? Pan { get; set; }             // 位置キーフレーム列(省略時定位なし)
    /// <summary>
    /// Starts as an empty array, so a track without the key deserializes to zero segments instead
    /// of null; Keyframes below works the same way.
    /// </summary>
    public SegmentJson[] Segments { get; set; } = [];
}

public sealed class PanJson
{
    public string? Curve { get; set; }                 // 区間の曲線(省略時linear)
    public int? BackChannelStart { get; set; }         // 奥ペアのchannelMap始点(省略時2)
    public PanKeyframeJson[] Keyframes { get; set; } = []; // 時刻昇順
}

public sealed class PanKeyframeJson
{
    public double Time { get; set; }   // 秒、昇順・重複なし
    public float Lr { get; set; }      // -1...1
    public float Fb { get; set; }      // -1...1
    public float? Gain { get; set; }   // 省略時前の値の持続
}

public sealed class SegmentJson
{
    public string File { get; set; } = "";   // folder基準で解決する
    /// <summary>
    /// Pins the key to lowercase "in" whatever naming policy is in effect.
    /// </summary>
    [JsonPropertyName("in")]
    public double? In { get; set; }
    public double? Out { get; set; }
    public float? InGain { get; set; }
    public float? OutGain { get; set; }
    public double? FadeIn { get; set; }
    public double? FadeOut { get; set; }
    public double? Pre { get; set; }         // playFile用フェードイン(秒)
    public double? Post { get; set; }        // フェードアウト(秒)
}
