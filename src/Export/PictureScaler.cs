/*
 * Scales an NV12 picture into a rectangle of another NV12 frame, optionally rotating it by 90, 180
 * or 270 degrees and converting its colors to BT.709 limited range. The constructor fixes the
 * rectangle, rotation and color map. Draw rebuilds the cached bilinear taps through Prepare only
 * when the source size changes. It then samples luma and interleaved chroma in parallel, one
 * chroma row at a time, and runs ConvertColors on each finished row pair.
 */
using StageMaster.Rendering;
using Vortice.MediaFoundation;

namespace StageMaster.Export;

sealed class PictureScaler
{
    readonly PictureRect _rect;
    readonly int _rotation;
    readonly bool _convert;
    /// <summary>
    /// _yy scales luma and _yb/_yr add chroma into it; _bb/_br and _rb/_rr give the new U and V
    /// from the old U and V. _yOffset is subtracted from luma first.
    /// </summary>
    readonly float _yy, _yb, _yr, _bb, _br, _rb, _rr, _yOffset;

    /// <summary>
    /// Source size the tap tables were built for; starting at zero makes the first Prepare build
    /// them.
    /// </summary>
    int _width, _height;
    Tap[] _lumaX = [], _lumaY = [], _chromaX = [], _chromaY = [];

    public PictureScaler(PictureRect rect, int rotation, double kr, double kb, bool fullRange)
    {
        _rect = rect;
        _rotation = rotation;
        // Conversion is skipped only for limited-range input that already uses the 0.2126/0.0722
        // coefficients, to within 1e-6.
        _convert = fullRange || Math.Abs(kr - 0.2126) > 1e-6 || Math.Abs(kb - 0.0722) > 1e-6;
        if (!_convert)
            return;
        // kGb and kGr measure how much source chroma leaks into BT.709 luma; with kr 0.2126 and kb
        // 0.0722 both are 0, leaving only range scaling.
        var kKg = 1 - kr - kb;
        const double kG = 0.7152;
        var cR = 2 * (1 - kr);
        var cB = 2 * (1 - kb);
        var kBr = -kb * cB / kKg;
        var kRr = -kr * cR / kKg;
        var kGb = kG * kBr + 0.0722 * cB;
        var kGr = 0.2126 * cR + kG * kRr;
        // Full-range input is squeezed into 219 luma and 224 chroma steps; with _yOffset 0 and the
        // +16 in ConvertColors, luma 255 becomes 219 + 16 = 235.
        var yk = fullRange ? 219.0 / 255 : 1;
        var ck = fullRange ? 224.0 / 255 : 1;
        _yOffset = fullRange ? 0 : 16;
        _yy = (float)yk;
        _yb = (float)(219 * kGb / 224 * ck);
        _yr = (float)(219 * kGr / 224 * ck);
        // 1.8556 and 1.5748 equal 2(1 - 0.0722) and 2(1 - 0.2126).
        _bb = (float)((cB - kGb) / 1.8556 * ck);
        _br = (float)(-kGr / 1.8556 * ck);
        _rb = (float)(-kGb / 1.5748 * ck);
        _rr = (float)((cR - kGr) / 1.5748 * ck);
    }

    /// <summary>
    /// Chroma tables use half sizes, a step of 2 between interleaved U/V pairs, and the full width
    /// as the UV plane's row stride.
    /// </summary>
    void Prepare(int width, int height)
    {
        if (width == _width && height == _height)
            return;
        _width = width;
        _height = height;

        // For 90 and 270 degrees, output columns walk along source rows. Any other value acts as
        // 0.
        var (xAlongSourceY, xReversed, yReversed) = _rotation switch
        {
            90 => (true, true, false),
            180 => (false, true, true),
            270 => (true, false, true),
            _ => (false, false, false),
        };
        (_lumaX, _lumaY) = Taps(_rect.Width, _rect.Height, width, height, 1, width, xAlongSourceY, xReversed, yReversed);
        (_chromaX, _chromaY) = Taps(_rect.Width / 2, _rect.Height / 2, width / 2, height / 2, 2, width, xAlongSourceY, xReversed, yReversed);
    }

    /// <summary>
    /// Weights are out of 256, so the blend is scaled by 65536 and 1 &lt;&lt; 15 rounds before the
    /// shift. Example: 0 and 255 with x weight 128 and y weight 0 give (32640 * 256 + 32768)
    /// &gt;&gt; 16 = 128.
    /// </summary>
    static byte Sample(byte[] data, int origin, in Tap x, in Tap y)
    {
        var top = data[origin + y.A + x.A] * (256 - x.Weight) + data[origin + y.A + x.B] * x.Weight;
        var bottom = data[origin + y.B + x.A] * (256 - x.Weight) + data[origin + y.B + x.B] * x.Weight;
        return (byte)((top * (256 - y.Weight) + bottom * y.Weight + (1 << 15)) >> 16);
    }

    public void Draw(Nv12Frame source, Nv12Frame target)
    {
        Prepare(source.Width, source.Height);
        var sourceChroma = source.Width * source.Height;
        var targetChroma = target.Width * target.Height;
        var same = _rotation == 0 && source.Width == _rect.Width && source.Height == _rect.Height;

        // Each iteration owns one chroma row and its two luma rows, so iterations write disjoint
        // bytes and ConvertColors sees whole 2x2 blocks.
        Parallel.For(0, _rect.Height / 2, row =>
        {
            var chromaLine = targetChroma + (_rect.Y / 2 + row) * target.Width + _rect.X;
            var y = _chromaY[row];
            for (var about = 0; about < 2; about++)
            {
                var row2 = row * 2 + about;
                var line = (_rect.Y + row2) * target.Width + _rect.X;
                if (same)
                {
                    Array.Copy(source.Data, row2 * source.Width, target.Data, line, _rect.Width);
                    continue;
                }
                var tapY = _lumaY[row2];
                for (var x = 0; x < _rect.Width; x++)
                    target.Data[line + x] = Sample(source.Data, 0, in _lumaX[x], in tapY);
            }
            if (same)
            {
                Array.Copy(source.Data, sourceChroma + row * source.Width, target.Data, chromaLine, _rect.Width);
            }
            else
            {
                for (var x = 0; x < _rect.Width / 2; x++)
                {
                    // The same tap offsets serve both chroma bytes; origin + 1 selects V instead
                    // of U.
                    target.Data[chromaLine + x * 2] = Sample(source.Data, sourceChroma, in _chromaX[x], in y);
                    target.Data[chromaLine + x * 2 + 1] = Sample(source.Data, sourceChroma + 1, in _chromaX[x], in y);
                }
            }
            if (_convert)
                ConvertColors(target, row, chromaLine);
        });
    }

    /// <summary>
    /// u and v are read before any write because all four luma values of a block depend on the old
    /// chroma, so chroma is overwritten last.
    /// </summary>
    void ConvertColors(Nv12Frame target, int row, int chromaLine)
    {
        for (var x = 0; x < _rect.Width / 2; x++)
        {
            var u = target.Data[chromaLine + x * 2] - 128;
            var v = target.Data[chromaLine + x * 2 + 1] - 128;
            var bias = _yb * u + _yr * v + 16;
            for (var about = 0; about < 2; about++)
            {
                var line = (_rect.Y + row * 2 + about) * target.Width + _rect.X + x * 2;
                target.Data[line] = Limit(_yy * (target.Data[line] - _yOffset) + bias);
                target.Data[line + 1] = Limit(_yy * (target.Data[line + 1] - _yOffset) + bias);
            }
            target.Data[chromaLine + x * 2] = Limit(_bb * u + _br * v + 128);
            target.Data[chromaLine + x * 2 + 1] = Limit(_rb * u + _rr * v + 128);
        }
    }

    /// <summary>
    /// Each output index is mapped to a source position by pixel centers and clamped to the edges.
    /// Example: 2 outputs from 4 sources land at 0.5 and 2.5, giving taps (0, 1, 128) and (2, 3,
    /// 128) times step.
    /// </summary>
    static Tap[] Taps(int count, int sourceCount, int step, bool reversed)
    {
        var taps = new Tap[count];
        for (var index = 0; index < count; index++)
        {
            var t = (index + 0.5) / count;
            if (reversed) t = 1 - t;
            var value = Math.Clamp(t * sourceCount - 0.5, 0, sourceCount - 1);
            var a = (int)value;
            var b = Math.Min(a + 1, sourceCount - 1);
            taps[index] = new(a * step, b * step, (int)Math.Round((value - a) * 256));
        }
        return taps;
    }

    /// <summary>
    /// When axes swap, output X steps across source rows by rowStep and output Y across source
    /// columns by pixelStep.
    /// </summary>
    static (Tap[], Tap[]) Taps(int outWidth, int outHeight, int sourceWidth, int sourceHeight, int pixelStep, int rowStep, bool swapAxes, bool xReversed, bool yReversed)
    {
        return swapAxes
            ? (Taps(outWidth, sourceHeight, rowStep, xReversed), Taps(outHeight, sourceWidth, pixelStep, yReversed))
            : (Taps(outWidth, sourceWidth, pixelStep, xReversed), Taps(outHeight, sourceHeight, rowStep, yReversed));
    }

    /// <summary>
    /// Adding 0.5 before truncation rounds to nearest.
    /// </summary>
    internal static byte Limit(float v) => (byte)Math.Clamp(v + 0.5f, 0, 255);

    /// <summary>
    /// A and B are byte offsets of two neighbours; Weight, from 0 to 256, is B's share.
    /// </summary>
    readonly record struct Tap(int A, int B, int Weight);
}
