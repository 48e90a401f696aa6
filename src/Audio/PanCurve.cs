/*
 * Turns pan keyframes into per-frame left/right, front/back and linear gain arrays, then into four
 * corner gains. MakeLrFb interpolates between neighbouring keyframes with an easing chosen by
 * FadeMode and holds the first or last value outside their time range. ComputeCornerGains indexes
 * fb and gain by the length of lr and applies an equal-power split.
 */
namespace StageMaster.Audio;

using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// パンエンベロープのキーフレーム。
/// <paramref name="Gain"/> は dB、<paramref name="Lr"/> と <paramref name="Fb"/> は −1..1。
/// </summary>
public readonly record struct PanKeyframe(double Time, float Lr, float Fb, float Gain = 0f);

/// <summary>lr/fb/gain (gain は線形倍率に変換済み) を出力フレームごとに値を入れた単一所有ブロック。</summary>
public readonly record struct PanEnvelope(float[] Lr, float[] Fb, float[] Gain);

/// <summary>4 角の線形ゲインの単一所有ブロック。</summary>
public readonly record struct CornerGains(float[] Fl, float[] Fr, float[] Bl, float[] Br);

public static class PanCurve
{
    public static PanEnvelope? MakeLrFb(
        IReadOnlyList<PanKeyframe> keyframes, FadeMode mode, int frames, double sampleRate)
    {
        if (keyframes.Count == 0 || frames <= 0)
        {
            return null;
        }

        // Sorting lets callers pass keyframes in any order; OrderBy is stable, so keyframes with
        // equal times keep their input order.
        var sorted = keyframes.OrderBy(k => k.Time).ToArray();
        var lr = new float[frames];
        var fb = new float[frames];
        var gain = new float[frames];

        // Prefilling with the first keyframe covers the single-keyframe case, which returns
        // directly below.
        Array.Fill(lr, sorted[0].Lr);
        Array.Fill(fb, sorted[0].Fb);
        Array.Fill(gain, sorted[0].Gain);

        if (sorted.Length == 1)
        {
            return new PanEnvelope(lr, fb, ToLinear(gain));
        }

        var first = sorted[0];
        var last = sorted[^1];

        for (var i = 0; i < frames; i++)
        {
            // The frame index maps to seconds, e.g. frame 24000 at 48 kHz is 0.5 s.
            var time = i / sampleRate;

            if (time <= first.Time)
            {
                lr[i] = first.Lr;
                fb[i] = first.Fb;
                gain[i] = first.Gain;
                continue;
            }

            if (time >= last.Time)
            {
                lr[i] = last.Lr;
                fb[i] = last.Fb;
                gain[i] = last.Gain;
                continue;
            }

            var index = 0;
            // Linear search for the segment containing time; when time lies on a shared boundary,
            // the first matching segment wins.
            for (var j = 0; j < sorted.Length - 1; j++)
            {
                if (time >= sorted[j].Time && time <= sorted[j + 1].Time)
                {
                    index = j;
                    break;
                }
            }

            var a = sorted[index];
            var b = sorted[index + 1];
            var span = b.Time - a.Time;
            // Two keyframes at the same time give a zero span, so t is 0 and the earlier
            // keyframe's values are used.
            var rawT = span > 0 ? (float)((time - a.Time) / span) : 0f;
            var t = Progress(mode, rawT);

            lr[i] = a.Lr + ((b.Lr - a.Lr) * t);
            fb[i] = a.Fb + ((b.Fb - a.Fb) * t);
            gain[i] = a.Gain + ((b.Gain - a.Gain) * t);
        }

        return new PanEnvelope(lr, fb, ToLinear(gain));
    }

    private static float[] ToLinear(float[] db)
    {
        var linear = new float[db.Length];
        for (var i = 0; i < db.Length; i++)
        {
            // dB to linear via 10^(dB/20): 0 dB gives 1, and −6 dB gives about 0.5.
            linear[i] = MathF.Pow(10f, db[i] / 20f);
        }

        return linear;
    }

    /// <summary>
    /// SlowIn squares t (0.5 → 0.25) and SlowOut uses 2t − t² (0.5 → 0.75); other modes stay
    /// linear, and each mapping keeps 0 → 0 and 1 → 1.
    /// </summary>
    private static float Progress(FadeMode mode, float t) => mode switch
    {
        FadeMode.SlowIn => t * t,
        FadeMode.SlowOut => (2f * t) - (t * t),
        _ => t,
    };

    public static CornerGains ComputeCornerGains(float[] lr, float[] fb, float[] gain)
    {
        var count = lr.Length;
        var fl = new float[count];
        var fr = new float[count];
        var bl = new float[count];
        var br = new float[count];

        for (var i = 0; i < count; i++)
        {
            // lr and fb map from −1..1 to 0..1, and each corner takes the square root of its
            // bilinear weight, so the four squares sum to one before gain; e.g. the centre gives
            // 0.5 per corner, and lr = 1, fb = −1 gives FR = 1 and the others 0.
            var normalizedX = (lr[i] + 1f) / 2f;
            var normalizedY = (fb[i] + 1f) / 2f;
            var linear = gain[i];

            // Math.Max turns negative products, from inputs outside −1..1, into zero before the
            // square root.
            fl[i] = MathF.Sqrt(Math.Max(0f, (1f - normalizedX) * (1f - normalizedY))) * linear;
            fr[i] = MathF.Sqrt(Math.Max(0f, normalizedX * (1f - normalizedY))) * linear;
            bl[i] = MathF.Sqrt(Math.Max(0f, (1f - normalizedX) * normalizedY)) * linear;
            br[i] = MathF.Sqrt(Math.Max(0f, normalizedX * normalizedY)) * linear;
        }

        return new CornerGains(fl, fr, bl, br);
    }
}
