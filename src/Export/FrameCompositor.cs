/*
 * Draws onto NV12 frames on the CPU. The luma plane fills Width×Height bytes, followed by
 * interleaved Cb/Cr bytes at half vertical resolution with a row stride of Width bytes. Contain
 * computes an even-aligned letterbox rectangle. ParseColor and ToYuv turn #RRGGBB into BT.709
 * limited-range YCbCr. DrawStill loads an image through WIC, turns it upright by its EXIF
 * orientation, scales it to the rectangle and alpha-blends it over the background. It writes every
 * luma pixel and one averaged chroma pair per 2×2 block.
 */
using System;
using System.IO;
using System.Linq;
using SharpGen.Runtime;
using StageMaster.Server;
using Vortice.Mathematics;
using Vortice.WIC;

namespace StageMaster.Export;

/// <summary>1 フレームの矩形（キャンバス上の絵の座標・偶数に丸めて渡す — NV12 はクロマ用の偶数性）。</summary>
internal readonly record struct PictureRect(int X, int Y, int Width, int Height);

/// <summary>
/// 出力キャンバスへの CPU 合成 — 単色の塗りつぶしと、レターボックスに入る
/// 静止画（“contain”）の背景色へのアルファ合成。
/// </summary>
internal static class FrameCompositor
{
    /// <summary>BT.709 の係数。</summary>
    private const double Kr709 = 0.2126, Kb709 = 0.0722;

    /// <summary>
    /// 元の W×H を screenWidth×screenHeight に収める（aspect 維持のレターボックス
    /// ＝ “contain”）。彩度 4:2:0 の制約から偶数に丸める。
    /// </summary>
    public static PictureRect Contain(double width, double height, int screenWidth, int screenHeight)
    {
        // Rounds to the nearest even integer. Example: 607.5 becomes 608.
        static int Even(double v) => (int)Math.Round(v / 2) * 2;
        // The smaller ratio keeps the whole picture visible. Example: 1920×1080 on a 1080×1920
        // screen gives scale 0.5625, w 1080, h 608 and the rect (0, 656).
        double scale = Math.Min(screenWidth / width, screenHeight / height);
        int w = Math.Clamp(Even(width * scale), 2, screenWidth);
        int h = Math.Clamp(Even(height * scale), 2, screenHeight);
        // & ~1 clears the low bit after halving, so the offsets stay even and chroma blocks line
        // up.
        return new PictureRect((screenWidth - w) / 2 & ~1, (screenHeight - h) / 2 & ~1, w, h);
    }

    /// <summary>`#RRGGBB` → (R, G, B)。不正な値は黒。</summary>
    public static (byte R, byte G, byte B) ParseColor(string hex)
        => hex is { Length: 7 } && hex[0] == '#' && int.TryParse(hex.AsSpan(1),
            System.Globalization.NumberStyles.HexNumber, null, out int n)
            ? ((byte)(n >> 16), (byte)(n >> 8), (byte)n)
            : ((byte)0, (byte)0, (byte)0);

    /// <summary>RGB → YCbCr（BT.709・リミテッドレンジ）。</summary>
    public static (double Y, double Cb, double Cr) ToYuv(double r, double g, double b)
    {
        // yn is luma normalized to 0..1.
        double yn = (Kr709 * r + (1 - Kr709 - Kb709) * g + Kb709 * b) / 255;
        // Y spans 16..235, and Cb and Cr sit at 128 ±112. White gives (235, 128, 128); black gives
        // (16, 128, 128).
        return (16 + 219 * yn, 128 + 224 * (b / 255 - yn) / (2 - 2 * Kb709), 128 + 224 * (r / 255 - yn) / (2 - 2 * Kr709));
    }

    /// <summary>
    /// Rounds, then clamps into 0..255.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

    /// <summary>フレーム全体を単色で満たす。</summary>
    public static void Fill(Nv12Frame frame, (byte R, byte G, byte B) color)
    {
        var (y, cb, cr) = ToYuv(color.R, color.G, color.B);
        int lumaSize = frame.Width * frame.Height;
        // The first Width×Height bytes are luma and get one value throughout.
        frame.Data.AsSpan(0, lumaSize).Fill(ToByte(y));
        var chroma = frame.Data.AsSpan(lumaSize);
        // Writes the rest as Cb, Cr pairs. The i + 1 bound keeps an odd trailing byte from being
        // overrun.
        for (int i = 0; i + 1 < chroma.Length; i += 2)
        {
            chroma[i] = ToByte(cb);
            chroma[i + 1] = ToByte(cr);
        }
    }

    /// <summary>静止画の元サイズ（WIC から先頭フレームの寸法を読む — EXIF の向きで縦横を入れ替える）。</summary>
    public static (int Width, int Height) StillSize(string path)
    {
        try
        {
            using var factory = new IWICImagingFactory();
            using var decoder = factory.CreateDecoderFromFileName(path, System.IO.FileAccess.Read, DecodeOptions.CacheOnDemand);
            using var frame = decoder.GetFrame(0);
            var size = frame.Size;
            // Orientations 5 to 8 turn the image by 90°, so width and height swap to match the
            // upright picture that LoadStill produces.
            return Orientation(frame) >= 5 ? (size.Height, size.Width) : (size.Width, size.Height);
        }
        catch (SharpGenException ex)
        {
            // WIC failures surface as ExportException, with the path and the native message
            // attached.
            throw new ExportException($"静止画を読み込めません: {path}（{ex.Message}）");
        }
    }

    /// <summary>
    /// EXIF の向き（TIFF の Orientation 値 — 1..8）。JPEG と TIFF の両方の位置を
    /// 見て、読めなければ 1。
    /// </summary>
    private static int Orientation(IWICBitmapFrameDecode frame)
    {
        try
        {
            using var reader = frame.MetadataQueryReader;
            // The first path reaches the tag inside a JPEG's APP1 block. The second reaches it in
            // a bare TIFF IFD.
            foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            {
                try
                {
                    // A value of any other type falls through to the next path.
                    if (reader.GetMetadataByName(query).Value is ushort value) return value;
                }
                catch (SharpGenException) { }
            }
        }
        catch (SharpGenException) { }
        return 1;
    }

    /// <summary>
    /// アルファつき静止画を背景色の上に重ねて <paramref name="rect"/> に描く。
    /// 静止画を WIC（Fant）で <paramref name="rect"/> の寸法に縮小して RGBA 面へ焼く。
    /// </summary>
    public static void DrawStill(Nv12Frame frame, PictureRect rect, string path, (byte R, byte G, byte B) background)
    {
        // Pixels are RGBA, rect.Width × rect.Height, row-major at 4 bytes each, already upright
        // and scaled.
        byte[] rgba = LoadStill(path, rect.Width, rect.Height);
        int lumaSize = frame.Width * frame.Height;
        // Stepping by 2 assumes even sizes and offsets, which Contain provides.
        for (int y = 0; y < rect.Height; y += 2)
        {
            for (int x = 0; x < rect.Width; x += 2)
            {
                double cbSum = 0, crSum = 0;
                // 2×2 画素の平均（NV12 のクロマはサブサンプリングして持つ）。
                for (int dy = 0; dy < 2; dy++)
                {
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int i = ((y + dy) * rect.Width + (x + dx)) * 4;
                        double a = rgba[i + 3] / 255.0;
                        // 画素の色をアルファ `a` で、残りを背景の色で混ぜる。
                        var (yy, cb, cr) = ToYuv(rgba[i] * a + background.R * (1 - a), rgba[i + 1] * a + background.G * (1 - a), rgba[i + 2] * a + background.B * (1 - a));
                        int py = rect.Y + y + dy, px = rect.X + x + dx;
                        frame.Data[py * frame.Width + px] = ToByte(yy);
                        cbSum += cb; crSum += cr;
                    }
                }
                // Chroma row = luma row / 2. Because each row holds Width/2 Cb/Cr pairs, the
                // stride is Width bytes. The even X lands on a Cb byte.
                int ci = lumaSize + ((rect.Y + y) / 2) * frame.Width + rect.X + x;
                frame.Data[ci] = ToByte(cbSum / 4);
                frame.Data[ci + 1] = ToByte(crSum / 4);
            }
        }
    }

    private static byte[] LoadStill(string path, int width, int height)
    {
        try
        {
            using var factory = new IWICImagingFactory();
            using var decoder = factory.CreateDecoderFromFileName(path, System.IO.FileAccess.Read, DecodeOptions.CacheOnDemand);
            using var frame = decoder.GetFrame(0);
            // EXIF の向き — 撮影向きに立ててから縮小する。
            int o = Orientation(frame);
            BitmapTransformOptions transform = o switch
            {
                2 => BitmapTransformOptions.FlipHorizontal,
                3 => BitmapTransformOptions.Rotate180,
                4 => BitmapTransformOptions.FlipVertical,
                5 => BitmapTransformOptions.Rotate270 | BitmapTransformOptions.FlipHorizontal,
                6 => BitmapTransformOptions.Rotate90,
                7 => BitmapTransformOptions.Rotate90 | BitmapTransformOptions.FlipHorizontal,
                8 => BitmapTransformOptions.Rotate270,
                _ => BitmapTransformOptions.Rotate0,
            };
            // Decodes fully into memory before the flip-rotator and scaler read from it.
            using var rotated = factory.CreateBitmapFromSource(frame, BitmapCreateCacheOption.CacheOnLoad);
            using var flip = factory.CreateBitmapFlipRotator();
            // The image is turned upright before scaling, so width and height refer to the upright
            // image, matching StillSize.
            flip.Initialize(rotated, transform);
            using var scaler = factory.CreateBitmapScaler();
            scaler.Initialize(flip, (uint)width, (uint)height, BitmapInterpolationMode.Fant);
            using var converter = factory.CreateFormatConverter();
            converter.Initialize(scaler, PixelFormat.Format32bppRGBA, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
            var rgba = new byte[width * height * 4];
            // Stride is width × 4, since the converted pixels are 32-bit RGBA.
            converter.CopyPixels((uint)(width * 4), rgba);
            return rgba;
        }
        catch (SharpGenException ex)
        {
            throw new ExportException($"静止画を読み込めません: {path}（{ex.Message}）");
        }
    }
}
