/*
 * Serializes interleaved float samples to a RIFF/WAVE file in one call: it checks bit depth and
 * size, writes RIFF, fmt and data headers, then converts samples in fixed-size chunks. More than
 * two channels selects the 40-byte extensible fmt layout.
 */
using System.Text;

namespace StageMaster.Audio;

/// <summary>記録した master を WAV に書き出す。</summary>
public static class WavWriter
{
    /// <summary>
    /// Counted in samples, not frames; caps the buffer at 256 KB for 32-bit.
    /// </summary>
    private const int ChunkSamples = 64 * 1024;

    /// <summary>16 / 24bit は整数域に丸めて制限し、32bit は float のまま書き出す。</summary>
    public static void Write(string path, float[] samples, int channels, int frames, int sampleRate, int bitDepth)
    {
        if (bitDepth is not (16 or 24 or 32))
            throw new EngineException(EngineErrorKind.BufferCreationFailed, $"bitDepth は 16 / 24 / 32 のいずれか: {bitDepth}");
        int bytesPerSample = bitDepth / 8;
        bool isFloat = bitDepth == 32;
        bool extensible = channels > 2; // 3ch 以上は WAVE_FORMAT_EXTENSIBLE
        long dataSize = (long)frames * channels * bytesPerSample;
        int fmtSize = extensible ? 40 : 16;
        // The RIFF size field equals dataSize + 60 with the 40-byte fmt, so this keeps it within
        // 32 bits.
        if (dataSize + 60 > uint.MaxValue)
            throw new EngineException(EngineErrorKind.BufferCreationFailed, "WAV が 4GB を超えるため書き出せません");

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs, Encoding.ASCII, leaveOpen: false);
        bw.Write("RIFF"u8);
        // Counts everything after this field, e.g. 1000 stereo 16-bit frames: 4 + 24 + 4008 =
        // 4036.
        bw.Write((uint)(4 + (8 + fmtSize) + (8 + dataSize)));
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        bw.Write((uint)fmtSize);
        // 0xFFFE marks extensible; otherwise 3 is IEEE float and 1 integer PCM.
        bw.Write((ushort)(extensible ? 0xFFFE : (isFloat ? 3 : 1)));
        bw.Write((ushort)channels);
        bw.Write((uint)sampleRate);
        // E.g. 48000 Hz stereo 24-bit gives 288000 bytes per second and 6-byte frames.
        bw.Write((uint)(sampleRate * channels * bytesPerSample));
        bw.Write((ushort)(channels * bytesPerSample));
        bw.Write((ushort)bitDepth);
        if (extensible)
        {
            bw.Write((ushort)22);                                                   // cbSize
            bw.Write((ushort)bitDepth);                                             // wValidBitsPerSample
            bw.Write((uint)0);                                                      // channel mask
            bw.Write((uint)(isFloat ? 3 : 1));
            bw.Write((ushort)0);
            bw.Write((ushort)16);
            bw.Write(new byte[] { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 }); // ...-38B71 のサブタイプ部
        }
        bw.Write("data"u8);
        bw.Write((uint)dataSize);

        int total = frames * channels;
        // Zero frames gives an empty buffer and no passes, leaving a header-only file.
        var buf = new byte[Math.Min(total, ChunkSamples) * bytesPerSample];
        for (int offset = 0; offset < total; offset += ChunkSamples)
        {
            int n = Math.Min(ChunkSamples, total - offset);
            int bi = 0;
            for (int i = 0; i < n; i++)
            {
                float v = samples[offset + i];
                switch (bitDepth)
                {
                    case 16:
                    {
                        // Scales by 32767, so -1.0 gives -32767 and 1.5 clamps to 32767; low byte
                        // first.
                        int q = Math.Clamp((int)MathF.Round(v * 32767f), short.MinValue, short.MaxValue);
                        buf[bi++] = (byte)q;
                        buf[bi++] = (byte)(q >> 8);
                        break;
                    }
                    case 24:
                    {
                        // E.g. 0.5 gives 4194303.5, rounded half-to-even to 4194304, stored as
                        // three little-endian bytes.
                        int q = Math.Clamp((int)MathF.Round(v * 8388607f), -8388608, 8388607);
                        buf[bi++] = (byte)q;
                        buf[bi++] = (byte)(q >> 8);
                        buf[bi++] = (byte)(q >> 16);
                        break;
                    }
                    default:
                        BitConverter.TryWriteBytes(buf.AsSpan(bi, 4), v);
                        bi += 4;
                        break;
                }
            }
            // Writes only the filled bytes, since the last chunk may be shorter.
            bw.Write(buf, 0, bi);
        }
    }
}
