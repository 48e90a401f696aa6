/*
 * JSON shapes for one caption render request: the image size, an output path and a TelopStyle.
 * Every style member is nullable, so an omitted key falls back to the renderer's default, for
 * example white text. The style nests a position, an edge (outline) and a shadow, and the edge and
 * shadow each have an Enabled switch. TelopException carries validation messages such as an
 * invalid size or color.
 */
namespace StageMaster.Telop;

/// <summary>字幕画像を描くためのJSON指定。</summary>
public sealed class RenderTelopSpec
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Output { get; set; }
    public TelopStyle? Telop { get; set; }
}

public sealed class TelopStyle
{
    public string? Text { get; set; }
    public string? Font { get; set; }
    public double? Size { get; set; }
    public string? Color { get; set; }
    public double? Opacity { get; set; }
    public string? Align { get; set; }
    public double? LineSpacing { get; set; }
    public double? LetterSpacing { get; set; }
    public bool? Vertical { get; set; }
    public TelopPosition? Position { get; set; }
    public TelopEdgeStyle? Edge { get; set; }
    public TelopShadowStyle? Shadow { get; set; }
}

public sealed class TelopPosition
{
    public string? Anchor { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
}

// 0-1の不透明度。クランプはレンダラ側。
public sealed class TelopEdgeStyle
{
    /// <summary>
    /// TelopRenderer treats null as off, so an edge object without Enabled draws nothing.
    /// </summary>
    public bool? Enabled { get; set; }
    public string? Color { get; set; }
    public double? Opacity { get; set; }
    /// <summary>
    /// TelopRenderer reads Width and Blur in hundredths of the image height; at height 1080 the
    /// default edge width 0.4 becomes 4.32 px.
    /// </summary>
    public double? Width { get; set; }
    public double? Blur { get; set; }
}

// Angleは度。Widthは縁取りの幅に加えて広げる幅。
public sealed class TelopShadowStyle
{
    public bool? Enabled { get; set; }
    public string? Color { get; set; }
    public double? Opacity { get; set; }
    public double? Width { get; set; }
    public double? Blur { get; set; }
    public double? Distance { get; set; }
    /// <summary>
    /// When null, TelopRenderer uses 135 degrees, which points the shadow down and to the right.
    /// </summary>
    public double? Angle { get; set; }
}

public sealed class TelopException : Exception
{
    public TelopException(string message) : base(message) { }
}
