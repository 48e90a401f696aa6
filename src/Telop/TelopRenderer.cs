/*
 * Rasterizes a caption into an RGBA byte array of width*height*4. Render checks the size and
 * colors, creates Direct2D and DirectWrite factories, and gets the shape to draw from TelopLayout.
 * A MaskCanvas rasterizes that geometry into 8-bit alpha masks, grown by an outline spread and
 * moved by a shadow offset. Composite blends each mask over a premultiplied float buffer in the
 * order shadow, edge, text, and ToStraightAlpha turns the buffer into un-premultiplied bytes. All
 * lengths are given in hundredths of the image height.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.WIC;

namespace StageMaster.Telop;

/// <summary>字幕画像の描画。影→縁取り→文字の順にマスクを合成し、straight-alphaのRGBAを返す。</summary>
public static class TelopRenderer
{
    // 画像の一辺の上限。
    private const int MaxSide = 8192;

    public static byte[] Render(TelopStyle style, int width, int height)
    {
        // The cap keeps width*height*4 within int range: 8192*8192*4 = 268,435,456.
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide)
            throw new TelopException($"画像の大きさが不正です: {width}x{height}");

        // One unit is a hundredth of the height, and Dp multiplies every length by it; at height
        // 1080 one unit is 10.8 px.
        var unit = height / 100f;
        var (tr, tg, tb) = ParseColor(style.Color, "#FFFFFF");
        var edge = style.Edge;
        var shadow = style.Shadow;
        var edgeOn = edge?.Enabled ?? false;
        var shadowOn = shadow?.Enabled ?? false;
        // A color is parsed only when its effect is enabled, so a malformed color on a disabled
        // edge or shadow does not throw.
        var (er, eg, eb) = edgeOn ? ParseColor(edge!.Color, "#000000") : (0f, 0f, 0f);
        var (sr, sg, sb) = shadowOn ? ParseColor(shadow!.Color, "#000000") : (0f, 0f, 0f);

        using var d2d = Vortice.Direct2D1.D2D1.D2D1CreateFactory<ID2D1Factory>();
        using var dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>();
        using var fonts = dwrite.GetSystemFontCollection(false);
        using var layout = new TelopLayout(d2d, dwrite, fonts);

        var pixels = new float[width * height * 4]; // premultiplied、0-1の浮動小数
        var shape = layout.Build(style, width, height, unit);
        // With no shape there is nothing to draw, and the zero-filled array is a fully transparent
        // image.
        if (shape is null) return new byte[width * height * 4];
        using var masks = new MaskCanvas(d2d, width, height);
        var textAlpha = Unit(style.Opacity, 1);
        // The edge width is also added to the shadow's spread, so the shadow grows at least as far
        // as the outline does.
        var spread = edgeOn ? MathF.Max(0f, Dp(edge!.Width, 0.4)) : 0f;

        // Drawn once, with no spread and no offset. It is used for the final text layer and as the
        // cut that weakens lower layers beneath translucent text.
        var textMask = masks.Draw(shape, 0f, Vector2.Zero);

        // 影→縁取り→文字の順。
        if (shadowOn)
        {
            var dist = Dp(shadow!.Distance, 0.5);
            // 角度は度。0で上、90で右へ進む(Y下向き)。
            var phase = (shadow.Angle ?? 135) * double.Pi / 180;
            // Trace: at 135 degrees, sin is about 0.707 and -cos is about 0.707, so the offset is
            // (0.707d, 0.707d), down and right. At 0 degrees the offset is (0, -d), straight up.
            var off = new Vector2((float)Math.Sin(phase) * dist, (float)(-Math.Cos(phase)) * dist);
            // Shadow defaults are a blur of 0.4 units and an opacity of 0.6. Negative widths and
            // blurs are clamped to 0.
            Shade(spread + Math.Max(0f, Dp(shadow.Width, 0)), Math.Max(0f, Dp(shadow.Blur, 0.4)),
                  off, (sr, sg, sb), Unit(shadow.Opacity, 0.6));
        }
        if (edgeOn)
            Shade(spread, Math.Max(0f, Dp(edge!.Blur, 0)),
                  Vector2.Zero, (er, eg, eb), Unit(edge.Opacity, 1));
        // Drawn last with no cut, so the text lies over the edge and the shadow.
        Composite(pixels, width, textMask, (tr, tg, tb), textAlpha, null, 0);

        float Dp(double? v, double fallback) => (float)(v ?? fallback) * unit;
        void Shade(float spread, float blur, Vector2 offset,
                   (float r, float g, float b) color, float alpha)
        {
            var mask = masks.Draw(shape, spread, offset);
            // Blur runs only for a positive radius. The rectangle it returns replaces Area, which
            // bounds the pixels Composite visits.
            if (blur > 0) mask.Area = BoxBlur.Apply3(mask.Data, width, height, blur, mask.Area);
            // With translucent text, each lower layer is weakened under the glyphs by 1 -
            // textAlpha. For example, at textAlpha 0.5 a fully covered text pixel halves the
            // layer's coverage. Opaque text passes no cut.
            Composite(pixels, width, mask, color, alpha,
                      textAlpha < 1f ? textMask : null, 1 - textAlpha);
        }
        return ToStraightAlpha(pixels);
    }

    // 画素ごとのalphaと、値の入った範囲。
    private sealed class Mask(byte[] data, PixelRect area)
    {
        public byte[] Data { get; } = data;
        /// <summary>
        /// Settable because blurring can widen the filled region after the mask is drawn.
        /// </summary>
        public PixelRect Area { get; set; } = area;
    }

    /// <summary>WIC bitmapをD2D render targetへ封入し、geometryをalpha 0-255へラスタライズする。</summary>
    private sealed class MaskCanvas : IDisposable
    {
        // bitmapの大きさは作成時に固定されるため、画像ごとに作る。
        private readonly IWICImagingFactory _wic = new();
        private readonly int _width;
        private readonly int _height;
        private readonly IWICBitmap _bitmap;
        private readonly ID2D1RenderTarget _target;
        private readonly ID2D1SolidColorBrush _white;
        private readonly ID2D1StrokeStyle _round;

        public MaskCanvas(ID2D1Factory d2d, int width, int height)
        {
            _width = width;
            _height = height;
            // Premultiplied BGRA with alpha in the fourth byte of each pixel, which is the byte
            // ReadAlpha picks.
            _bitmap = _wic.CreateBitmap((uint)width, (uint)height,
                PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);
            // WicBitmapRenderTargetの既定DPIは96。画素とDIPは1:1。
            _target = d2d.CreateWicBitmapRenderTarget(_bitmap, new RenderTargetProperties
            {
                DpiX = 96, DpiY = 96,
            });
            // Per-primitive antialiasing gives edge pixels partial coverage, so mask values fall
            // between 0 and 255, not only at 0 or 255.
            _target.AntialiasMode = AntialiasMode.PerPrimitive;
            // A fully opaque white brush makes each pixel's alpha equal its geometric coverage.
            _white = _target.CreateSolidColorBrush(new Color4(1, 1, 1, 1));
            // D2Dの既定geometryは角が鋭く、拡張部分の終端は直角になる。
            _round = d2d.CreateStrokeStyle(new StrokeStyleProperties
            {
                StartCap = CapStyle.Round, EndCap = CapStyle.Round, DashCap = CapStyle.Round,
                LineJoin = LineJoin.Round, MiterLimit = 10,
            });
        }

        /// <summary>geometryを描き、実際に値が入った範囲だけを返す。拡張幅だけgeometryを膨らませる。</summary>
        public Mask Draw(ID2D1Geometry shape, float spread, Vector2 offset)
        {
            // Every call reuses the same bitmap. Clear erases the previous mask, and ReadAlpha
            // copies into a fresh array, so masks returned earlier stay valid.
            _target.BeginDraw();
            _target.Clear(new Color4(0, 0, 0, 0));
            // Set on every call so that one call's offset does not carry into the next.
            _target.Transform = Matrix3x2.CreateTranslation(offset);
            _target.FillGeometry(shape, _white);
            if (spread > 0)
                _target.DrawGeometry(shape, _white, spread * 2, _round);
            // Throws when Direct2D reports that drawing failed.
            _target.EndDraw().CheckError();
            return ReadAlpha();
        }

        private Mask ReadAlpha()
        {
            var alpha = new byte[_width * _height];
            // Bounds start inverted so that the first nonzero pixel sets them. Right and bottom
            // are exclusive.
            int left = _width, top = _height, right = 0, bottom = 0;
            using (var locked = _bitmap.Lock(BitmapLockFlags.Read))
            {
                var stride = (int)locked.Stride;
                var address = locked.Data.DataPointer;
                var row = new byte[_width * 4]; // 行をマネージドへ移し、走査をC#の境界検査下に置く。
                for (var y = 0; y < _height; y++)
                {
                    // PBGRAの4バイト目がalpha。
                    Marshal.Copy(address + y * stride, row, 0, row.Length);
                    for (var x = 0; x < _width; x++)
                    {
                        var a = row[x * 4 + 3];
                        if (a == 0) continue;
                        alpha[y * _width + x] = a;
                        if (x < left) left = x;
                        if (x >= right) right = x + 1;
                        if (y < top) top = y;
                        // Set without a comparison because y only grows.
                        bottom = y + 1;
                    }
                }
            }
            // When no pixel has any coverage, right stays at or below left and the mask gets an
            // empty default rectangle.
            return new Mask(alpha, right > left ? new PixelRect(left, top, right, bottom) : default);
        }

        public void Dispose()
        {
            // Brush, stroke style and target are released before the bitmap they draw into, and
            // the imaging factory is released last.
            _round.Dispose(); _white.Dispose(); _target.Dispose(); _bitmap.Dispose();
            _wic.Dispose();
        }
    }

    // maskの範囲をcolorとalphaでpremultiplied画素へsource-over合成する。
    // cutがあれば、その値とcutStrengthの分だけ弱める。
    private static void Composite(float[] pixels, int width, Mask mask,
                                  (float r, float g, float b) color,
                                  float alpha, Mask? cut, float cutStrength)
    {
        // Only the mask's filled rectangle is visited, which skips the empty parts of the image.
        var a = mask.Area;
        for (var y = a.Top; y < a.Bottom; y++)
            for (var x = a.Left; x < a.Right; x++)
            {
                var i = y * width + x;
                var m = mask.Data[i];
                if (m == 0) continue;
                // Trace: m = 128 with alpha 1 and no cut gives source of about 0.502. Over a
                // transparent pixel, that stores color*0.502 and alpha 0.502.
                var source = m / 255f;
                if (cut is not null) source *= 1 - cut.Data[i] / 255f * cutStrength;
                source *= alpha;
                var ia = 1 - source;
                var o = i * 4;
                // Premultiplied source-over: each channel becomes color*source + existing*(1 -
                // source).
                pixels[o] = color.r * source + pixels[o] * ia;
                pixels[o + 1] = color.g * source + pixels[o + 1] * ia;
                pixels[o + 2] = color.b * source + pixels[o + 2] * ia;
                pixels[o + 3] = source + pixels[o + 3] * ia;
            }
    }

    // premultipliedをstraight-alphaの8bitへ。alphaが0の画素は0のまま。
    private static byte[] ToStraightAlpha(float[] pixels)
    {
        // Scales to 0-255, rounds half up and clamps out-of-range values.
        byte B(float v) => (byte)Math.Clamp((int)(v * 255 + .5f), 0, 255);
        var bytes = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var a = pixels[i + 3];
            var ab = B(a);
            // An alpha that rounds to 0 leaves the pixel at all zeros and skips dividing by a tiny
            // alpha.
            if (ab == 0) continue;
            // Dividing by alpha undoes premultiplication; a stored 0.25 at alpha 0.5 becomes 0.5,
            // which is 128.
            bytes[i] = B(pixels[i] / a);
            bytes[i + 1] = B(pixels[i + 1] / a);
            bytes[i + 2] = B(pixels[i + 2] / a);
            bytes[i + 3] = ab;
        }
        return bytes;
    }

    /// <summary>
    /// Null takes the fallback, and any value is clamped into 0-1.
    /// </summary>
    private static float Unit(double? v, double fallback) =>
        (float)Math.Clamp(v ?? fallback, 0, 1);

    // "#FFFFFF"→0-1。形式不正は例外。
    private static (float r, float g, float b) ParseColor(string? hex, string fallback)
    {
        // Exactly six hex digits are required after '#' is trimmed from both ends, so forms like
        // "#FFF" or "#RRGGBBAA" throw.
        var s = (hex ?? fallback).Trim('#');
        if (s.Length != 6
            || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            throw new TelopException("色の指定が不正です: " + hex);
        // Trace: "#FF8000" gives v = 0xFF8000, so r = 1, g = 128/255 (about 0.502) and b = 0.
        return ((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
    }
}
