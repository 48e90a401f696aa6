/*
 * Turns telop text into Direct2D fill geometry: each source line is shaped with DirectWrite,
 * either as one horizontal run or as a column of vertical cells, together with its ruby. Build
 * first measures every line, then places the whole block from the anchor, the safe margin and the
 * offsets. It then calls each line's Add and AddRuby closures, which turn glyph runs into outlines
 * and append them to the shared _geometries list. Every COM object made along the way goes into
 * _owned and is released only by Dispose, so the returned group stays usable until then. Outlines
 * pile up across Build calls until Dispose clears them.
 */
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace StageMaster.Telop;

/// <summary>
/// 字組み。整形・縦組み・配置・ルビは自前で行う。
/// 結果はすべて塗りのパスにして返し、呼び出し側はラスタライズが済むまで保持する。
/// </summary>
internal sealed class TelopLayout : IDisposable
{
    /// <summary>
    /// Fraction of the canvas height kept clear at the edges; the same pixel margin is used
    /// horizontally.
    /// </summary>
    private const float SafeMargin = 0.05f;
    /// <summary>
    /// Ruby em size relative to the base size, and also the extra room a ruby-bearing line takes
    /// across its flow.
    /// </summary>
    private const float RubyScale = 0.5f;
    private readonly ID2D1Factory _d2d;
    private readonly IDWriteFactory _dwrite;
    private readonly IDWriteFontCollection _collection;

    /// <summary>
    /// The factories and the collection are borrowed: Dispose does not release them.
    /// </summary>
    public TelopLayout(ID2D1Factory d2d, IDWriteFactory dwrite, IDWriteFontCollection collection)
    {
        _d2d = d2d;
        _dwrite = dwrite;
        _collection = collection;
    }

    /// <param name="unit">1 の座標系における 1 ピクセル。論理座標の style を現在の寸法に合わせるための倍率。</param>
    public ID2D1Geometry? Build(TelopStyle style, int width, int height, float unit)
    {
        // With no Size, 6 logical units are used, so unit 10 gives a 60 px em; the result never
        // drops below 1 px.
        var size = Math.Max(1f, (float)(style.Size ?? 6) * unit);
        var face = TelopFonts.Resolve(_dwrite, _collection, style.Font);
        var letterSpacing = (float)(style.LetterSpacing ?? 0) * unit;
        var vertical = style.Vertical ?? false;

        // Splitting "" yields one empty line, so lines is never empty and the Max below cannot
        // throw.
        var lines = (style.Text ?? "")
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(t => vertical
                ? VerticalLine(t, face, size, letterSpacing)
                : HorizontalLine(t, face, size, letterSpacing))
            .ToList();

        var ascent = face.Ascent * size;
        // A vertical column is one em wide, while a horizontal line is as tall as ascent plus
        // descent.
        var thickness = vertical ? size : (face.Ascent + face.Descent) * size;
        var spacing = (float)(style.LineSpacing ?? 1) * unit;
        var rubyRoom = size * RubyScale;

        // Example: two horizontal lines of thickness 50 at size 40, one with ruby (room 20),
        // spacing 10: 50 + 70 + 10 = 130.
        var breadth = lines.Sum(l => thickness + (l.HasRuby ? rubyRoom : 0)) + spacing * (lines.Count - 1);
        var longest = lines.Max(l => l.Length);
        var boundsWidth = vertical ? breadth : longest;
        var boundsHeight = vertical ? longest : breadth;

        // The anchor reads vertical-then-horizontal, as in "top-left"; a single word such as "top"
        // centers horizontally, and unknown words fall to center or bottom.
        var parts = (style.Position?.Anchor ?? "bottom-center").Split('-');
        var vAnchor = parts[0];
        var hAnchor = parts.Length > 1 ? parts[1] : "center";
        var margin = height * SafeMargin;

        var left = hAnchor switch
        {
            "left" => margin,
            "right" => width - margin - boundsWidth,
            _ => (width - boundsWidth) / 2,
        };
        var top = vAnchor switch
        {
            "top" => margin,
            "middle" => (height - boundsHeight) / 2,
            _ => height - margin - boundsHeight,
        };
        // The style offsets are applied after anchoring, in logical units scaled by unit.
        left += (float)(style.Position?.X ?? 0) * unit;
        top += (float)(style.Position?.Y ?? 0) * unit;

        var align = style.Align ?? "center";
        var offset = 0f;
        foreach (var line in lines)
        {
            var slack = line.HasRuby ? rubyRoom : 0;
            // Alignment runs along the writing direction, so in vertical text "left" means the top
            // of the column.
            var alignment = align switch { "left" => 0f, "right" => longest - line.Length, _ => (longest - line.Length) / 2 };

            // Vertical columns are laid right to left, and the origin is the column center with
            // ruby room on its right. Horizontal origins are baselines, with ruby room above.
            var origin = vertical
                ? new Vector2(left + boundsWidth - offset - slack - thickness / 2, top + alignment)
                : new Vector2(left + alignment, top + offset + slack + ascent);

            line.Add(origin);
            line.AddRuby(origin);
            // Each line advances past its own thickness, its ruby room and the line spacing.
            offset += thickness + slack + spacing;
        }

        // Null means no glyph run was collected at all, for instance when every line is empty.
        if (_geometries.Count == 0) return null;
        // The group is owned like everything else, so Dispose releases it too.
        var group = _d2d.CreateGeometryGroup(FillMode.Winding, [.. _geometries]);
        _owned.Add(group);
        return group;
    }

    public void Dispose()
    {
        // Objects are released newest first, so the group and transformed geometries go before the
        // paths and layouts they were built from.
        for (var i = _owned.Count - 1; i >= 0; i--) _owned[i].Dispose();
        _owned.Clear();
        _geometries.Clear();
    }

    private readonly List<ID2D1Geometry> _geometries = new();
    private readonly List<IDisposable> _owned = new();

    // ---------------------------------------------------------------- 整形

    private Shaped Shape(string text, TelopFace face, float size, float letterSpacing)
    {
        // Empty text gets zero width, no segments and no layout; XOf then answers 0.
        if (text.Length == 0) return new Shaped(0, [], null);
        using var format = _dwrite.CreateTextFormat(face.FamilyName, _collection, face.Weight, face.Style, face.Stretch, size, "ja-jp");
        format.WordWrapping = WordWrapping.NoWrap;
        // The huge layout box plus NoWrap keeps all the text on one line, which is why only
        // LineMetrics[0] is read.
        var layout = _dwrite.CreateTextLayout(text, format, 1e6f, 1e6f);
        _owned.Add(layout);

        if (letterSpacing != 0)
        {
            // 字間は書式の水準に置く。bidi・合字・カーニングを壊さず、文字の集合も変わらない。
            // kerning を切るのは、量だけを足すとペアが詰めていたぶんが返ってくるため。
            using var layout1 = layout.QueryInterface<IDWriteTextLayout1>();
            var whole = new TextRange(0, (uint)text.Length);
            layout1.SetPairKerning(false, whole);
            layout1.SetCharacterSpacing(0, letterSpacing, 0, whole);
        }

        // The collector subtracts this first-line baseline, so segment Y values are measured from
        // the baseline, not from the layout top.
        using var collector = new GlyphCollector(layout.LineMetrics[0].Baseline, _owned);
        layout.Draw(collector, 0, 0);
        // The layout width includes the spacing after the last character, so it is removed, and
        // the result is clamped at zero.
        return new Shaped(Math.Max(0, layout.Metrics.Width - letterSpacing), collector.Segments, layout);
    }

    private void AddOutline(IDWriteFontFace face, float emSize,
        ushort[] indices, float[] advances, GlyphOffset[] offsets, bool rightToLeft,
        Matrix3x2 transform)
    {
        // The glyph outline is written in em units around the run origin, then wrapped in a
        // transformed geometry. Only the wrapper enters _geometries, but both are owned.
        var path = _d2d.CreatePathGeometry();
        _owned.Add(path);
        using (var sink = path.Open())
        {
            sink.SetFillMode(FillMode.Winding);
            // The false argument means not sideways; glyphs are turned by the caller's transform
            // instead.
            face.GetGlyphRunOutline(emSize, indices, advances, offsets, false, rightToLeft, sink);
            sink.Close();
        }
        var geometry = _d2d.CreateTransformedGeometry(path, transform);
        _owned.Add(geometry);
        _geometries.Add(geometry);
    }

    private void AddShaped(Shaped shaped, Matrix3x2 transform, Vector2 offset = default)
    {
        foreach (var (face, size, indices, advances, offsets, rtl, x, y) in shaped.Segments)
        {
            // System.Numerics uses row vectors, so placed * transform moves the run to its spot in
            // the line first and then applies the caller's transform.
            var placed = Matrix3x2.CreateTranslation(x + offset.X, y + offset.Y);
            AddOutline(face, size, indices, advances, offsets, rtl, placed * transform);
        }
    }

    /// <summary>
    /// Length is the extent along the writing direction; Add and AddRuby take the line origin
    /// computed in Build.
    /// </summary>
    private sealed record Line(float Length, bool HasRuby, Action<Vector2> Add, Action<Vector2> AddRuby);

    private sealed class Shaped(float width, List<TelopLayout.GlyphSegment> segments, IDWriteTextLayout? layout)
    {
        public float Width => width;
        public List<TelopLayout.GlyphSegment> Segments => segments;
        public IDWriteTextLayout? Layout => layout;
    }

    private sealed record GlyphSegment(IDWriteFontFace Face, float EmSize,
        ushort[] Indices, float[] Advances, GlyphOffset[] Offsets, bool RightToLeft, float X, float Y);

    /// <summary>行整形でグリフ列を集める描画先。描画はせず、グリフと位置だけを持つ。</summary>
    private sealed class GlyphCollector : TextRendererBase
    {
        public GlyphCollector(float baseline, List<IDisposable> owned)
        {
            _baseline = baseline;
            _owned = owned;
        }

        public List<TelopLayout.GlyphSegment> Segments { get; } = new();

        public override void DrawGlyphRun(nint clientDrawingContext, float baselineOriginX, float baselineOriginY,
            MeasuringMode measuringMode, GlyphRun glyphRun, GlyphRunDescription? glyphRunDescription, IUnknown? clientDrawingEffect)
        {
            // Runs without a face or without glyphs add no segment.
            if (glyphRun.FontFace is null || glyphRun.Indices is not { Length: > 0 }) return;
            // fontFace は借用参照。参照を取り直し、アウトライン化の後まで使う。
            var face = glyphRun.FontFace.QueryInterface<IDWriteFontFace>();
            _owned.Add(face);
            var count = glyphRun.Indices.Length;
            Segments.Add(new TelopLayout.GlyphSegment(
                face,
                glyphRun.FontEmSize,
                (ushort[])glyphRun.Indices.Clone(),
                glyphRun.Advances is not null ? (float[])glyphRun.Advances.Clone() : new float[count],
                glyphRun.Offsets is not null ? (GlyphOffset[])glyphRun.Offsets.Clone() : new GlyphOffset[count],
                (glyphRun.BidiLevel & 1) != 0,
                baselineOriginX,
                baselineOriginY - _baseline));
        }

        /// <summary>
        /// Snapping is turned off so positions keep their fractions; the geometry is scaled and
        /// placed freely later.
        /// </summary>
        public override RawBool IsPixelSnappingDisabled(nint clientDrawingContext) => true;

        private readonly float _baseline;
        private readonly List<IDisposable> _owned;
    }

    // ---------------------------------------------------------------- 縦組み

    private const string RotatedWithoutVerticalFormList = "ー—―‐–－─…‥〜～「」『』（）()［］【】〈〉《》〔〕｛｝＝";

    /// <summary>
    /// Entries are single-character strings, matching the per-cell string checked in
    /// AddUprightGlyph.
    /// </summary>
    private static readonly HashSet<string> RotatedWithoutVerticalForm =
        RotatedWithoutVerticalFormList
            .Select(c => c.ToString()).ToHashSet();

    private Line HorizontalLine(string source, TelopFace face, float size, float letterSpacing)
    {
        var (chars, rubies) = TelopText.ParseRuby(source);
        var shaped = Shape(string.Concat(chars), face, size, letterSpacing);
        var rubySize = size * RubyScale;
        // Height of the ruby baseline above the base baseline. With ascent 0.9, descent 0.2 and
        // size 40, this is 35.28 + 4 = 39.28.
        var rubyBaseline = face.Ascent * size * 0.98f + face.Descent * rubySize;

        // 整形済みの幅を区切り文字の位置で刻む。ヒットテストは整形後の並びで答えるので、
        // 制御文字との境目も、整形が見せた並びのままに扱われる。
        Shaped Slice(string c) => Shape(c, face, rubySize, 0);

        // chars holds strings that may be surrogate pairs, so their lengths are summed to get a
        // UTF-16 offset before the hit test.
        float XOf(int charIndex)
        {
            if (shaped.Layout is null) return 0;
            var offset = chars.Take(charIndex).Sum(c => c.Length);
            shaped.Layout.HitTestTextPosition((uint)offset, false, out var x, out _, out _);
            return x;
        }

        return new Line(shaped.Width, rubies.Count > 0,
            origin => AddShaped(shaped, Matrix3x2.CreateTranslation(origin)),
            origin =>
            {
                foreach (var r in rubies)
                {
                    var glyphs = TelopText.Characters(r.Text).Select(Slice).ToList();
                    // XOf(r.End) includes the spacing after the last base character, at the line
                    // end too, since DirectWrite adds it after every character. It is taken off so
                    // the ruby ends where the base glyph ends.
                    var end = XOf(r.End) - letterSpacing;
                    // RubyStarts is given the ruby glyph widths and the base span from the start
                    // edge to the trimmed end.
                    var starts = TelopText.RubyStarts(glyphs.Select(g => g.Width).ToList(), XOf(r.Start), end);
                    for (var i = 0; i < glyphs.Count; i++)
                    {
                        AddShaped(glyphs[i],
                            Matrix3x2.CreateTranslation(origin.X + starts[i], origin.Y - rubyBaseline));
                    }
                }
            });
    }

    /// <summary>
    /// TelopText decides each cell's kind; every cell becomes a Cell with its own advance and
    /// drawing closure.
    /// </summary>
    private List<Cell> VerticalCells(IReadOnlyList<string> chars, TelopFace face, float size) =>
        TelopText.VerticalCells(chars).Select(c => c.Kind switch
        {
            TelopText.CellKind.TateChuYoko => TateChuYoko(c, face, size),
            TelopText.CellKind.Sideways => Sideways(c, face, size),
            _ => Upright(c.Text, face, size),
        }).ToList();

    private Cell TateChuYoko(TelopText.CellText cell, TelopFace face, float size)
    {
        var shaped = Shape(cell.Text, face, size, 0);
        // Squeezes the group horizontally to fit one em: "12" shaped 60 wide at size 40 gives
        // 0.667, and a group narrower than an em keeps scale 1. Max(…, 1) avoids dividing by zero.
        var squeeze = Math.Min(1f, size / Math.Max(shaped.Width, 1));
        // Centers the ascent-descent box in the em cell: ascent 0.9, descent 0.2 and size 40 give
        // a baseline 34 below the top.
        var baselineFromTop = size * (1 + face.Ascent - face.Descent) / 2;
        return new Cell(cell.Characters, size, (centerX, top) =>
            AddShaped(shaped,
                Matrix3x2.CreateScale(squeeze, 1) *
                Matrix3x2.CreateTranslation(centerX - shaped.Width * squeeze / 2, top + baselineFromTop)));
    }

    /// <summary>90°右回り: glyph の x（右へ流れる）が y（下へ流れる）になり、y が −x になる。</summary>
    private Cell Sideways(TelopText.CellText cell, TelopFace face, float size)
    {
        var shaped = Shape(cell.Text, face, size, 0);
        var middle = (face.Ascent - face.Descent) * size / 2;
        // A sideways cell takes up its shaped width along the column.
        return new Cell(cell.Characters, shaped.Width, (centerX, top) =>
            AddShaped(shaped, new Matrix3x2(0, 1, -1, 0, centerX, top), new Vector2(0, middle)));
    }

    private Cell Upright(string c, TelopFace face, float size)
    {
        var shaped = Shape(c, face, size, 0);
        // An upright cell covers one character and always advances one em.
        return new Cell(1, size, (centerX, top) =>
        {
            // 先頭の字形を座標の起点にする。
            var ofsX = shaped.Segments.Count > 0 ? shaped.Segments[0].X : 0f;
            foreach (var segment in shaped.Segments)
            {
                var visual = segment.X - ofsX;
                for (var i = 0; i < segment.Indices.Length; i++)
                {
                    // Each glyph is centered on its own visual x, so a cell of one glyph sits
                    // exactly on centerX.
                    AddUprightGlyph(c, segment, i, centerX + visual, top, size);
                    visual += segment.Advances[i];
                }
            }
        });
    }

    private void AddUprightGlyph(string c, TelopLayout.GlyphSegment segment, int k,
        float x, float top, float size)
    {
        var face = segment.Face;
        var glyph = segment.Indices[k];
        // Uses the font's vertical alternate when one exists.
        var displayed = VerticalVariant(face, glyph);
        var metrics = face.GetDesignGlyphMetrics([displayed], false)[0];
        // Converts design units into pixels at this em size.
        var scale = segment.EmSize / face.Metrics.DesignUnitsPerEm;

        var advance = metrics.AdvanceWidth * scale;
        // Without a vmtx table, a fixed 0.88 em baseline drop is used instead of the vertical
        // origin.
        var baseline = HasVerticalMetrics(face)
            ? metrics.VerticalOriginY * scale
            : segment.EmSize * 0.88f;
        var left = x - advance / 2;
        var origin = top + baseline;
        var transform = Matrix3x2.CreateTranslation(left, origin);
        // The rotation and punctuation shifts apply only when no vertical alternate replaced the
        // glyph.
        if (displayed == glyph)
        {
            if (RotatedWithoutVerticalForm.Contains(c))
            {
                var center = new Vector2(x, top + size / 2);
                // 原点を先に送ってから、セルの中心で回す
                transform = Matrix3x2.CreateTranslation(x - advance / 2, top + size * 0.88f) *
                            Matrix3x2.CreateRotation(MathF.PI / 2, center);
            }
            else if (c is "、" or "。" or "，" or "．")
            {
                // 縦書き用の字形がない句読点は右上へずらす
                transform = Matrix3x2.CreateTranslation(left + size * 0.55f, origin - size * 0.55f);
            }
        }
        // offsets はグリフごとのもの。差し替えたのは ID だけなので、元の添字で引く
        AddOutline(face, segment.EmSize, [displayed], [segment.Advances[k]], [segment.Offsets[k]], false, transform);
    }

    private static ushort VerticalVariant(IDWriteFontFace face, ushort glyph)
    {
        // Faces without IDWriteFontFace1, or without vertical variants, keep the original glyph.
        using var face1 = face.QueryInterfaceOrNull<IDWriteFontFace1>();
        if (face1 is null || !face1.HasVerticalGlyphVariants()) return glyph;
        var output = new ushort[1];
        face1.GetVerticalGlyphVariants(1, [glyph], output);
        // A zero result is treated as no variant.
        return output[0] == 0 ? glyph : output[0];
    }

    private static bool HasVerticalMetrics(IDWriteFontFace face)
    {
        // Only the presence of the table matters; its data is released right away.
        var exists = face.TryGetFontTable(0x78746D76 /* vmtx */, out _, out var context);
        if (exists) face.ReleaseFontTable(context);
        return exists;
    }

    private Line VerticalLine(string source, TelopFace face, float size, float letterSpacing)
    {
        var (chars, rubies) = TelopText.ParseRuby(source);
        // ルビの境目でセル文脈を割る
        var breaks = rubies.SelectMany(r => new[] { r.Start, r.End })
            .Append(0).Append(chars.Count).Distinct().Order().ToList();
        var cells = new List<Cell>();
        for (var i = 0; i + 1 < breaks.Count; i++)
        {
            cells.AddRange(VerticalCells(chars.GetRange(breaks[i], breaks[i + 1] - breaks[i]), face, size));
        }
        var tops = new List<float>();
        // Only characters that begin a cell get an entry; characters inside a multi-character cell
        // have none.
        var spans = new Dictionary<int, float>();   // その文字が始まる位置
        var y = 0f;
        var at = 0;
        foreach (var cell in cells)
        {
            tops.Add(y);
            spans[at] = y;
            at += cell.Characters;
            // Every cell, including the last, adds the letter spacing after it.
            y += cell.Advance + letterSpacing;
        }
        // The trailing spacing is removed: three 40 px cells with spacing 5 give y = 135 and
        // length 130.
        var length = Math.Max(0, y - (cells.Count == 0 ? 0f : letterSpacing));
        var rubySize = size * RubyScale;
        return new Line(length, rubies.Count > 0,
            origin =>
            {
                for (var i = 0; i < cells.Count; i++) cells[i].Add(origin.X, origin.Y + tops[i]);
            },
            origin =>
            {
                // ルビ列は本文字の右肩にぶら下がる
                var column = origin.X + (size + rubySize) / 2;
                foreach (var r in rubies)
                {
                    var kana = VerticalCells(TelopText.Characters(r.Text), face, rubySize);
                    // A start that begins no cell falls back to 0, the top of the line.
                    var start = spans.GetValueOrDefault(r.Start);
                    // The span ends just before the spacing that precedes the next cell. It ends
                    // at the line length when the ruby reaches the end of the line or r.End begins
                    // no cell.
                    var end = r.End < chars.Count && spans.TryGetValue(r.End, out var e) ? e - letterSpacing : length;
                    var starts = TelopText.RubyStarts(kana.Select(p => p.Advance).ToList(), start, end);
                    for (var i = 0; i < kana.Count; i++) kana[i].Add(column, origin.Y + starts[i]);
                }
            });
    }

    /// <summary>
    /// Characters is how many source characters the cell covers, used to map ruby indices to cell
    /// tops; Add takes the column center x and the cell top.
    /// </summary>
    private sealed record Cell(int Characters, float Advance, Action<float, float> Add);
}
