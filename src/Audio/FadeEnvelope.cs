/*
 * Converts fade-mode names to and from FadeMode and builds per-frame gain curves. Make turns the
 * start and end dB into amplitude and then interpolates in amplitude along a straight line, a
 * quadratic ease-in or a quadratic ease-out.
 */
namespace StageMaster.Audio
{
    public static class FadeModeParser
    {
        /// <summary>null/不明値は Linear。</summary>
        public static FadeMode Parse(string? raw) => raw?.ToLowerInvariant() switch
        {
            "slowin" => FadeMode.SlowIn,
            "slowout" => FadeMode.SlowOut,
            _ => FadeMode.Linear,
        };

        /// <summary>
        /// Gives the camel-case names that Parse accepts without regard to case, so a value
        /// survives the round trip.
        /// </summary>
        public static string ToRawValue(this FadeMode mode) => mode switch
        {
            FadeMode.SlowIn => "slowIn",
            FadeMode.SlowOut => "slowOut",
            _ => "linear",
        };
    }

    /// <summary>
    /// フェード補間カーブ生成。Linear は振幅値で直線補間。メモ化しない。
    /// </summary>
    public static class FadeCurve
    {
        /// <summary>dBでの終端値：この値は実質無音とみなす。</summary>
        public const float SilenceDb = -120f;

        /// <summary>
        /// Always at least one frame; for example, 0.5 s at 48,000 Hz gives 24,000 frames.
        /// </summary>
        public static float[] Make(double duration, double sampleRate, FadeMode mode, float fromDb, float toDb)
            => Make(Math.Max(1, (int)(duration * sampleRate)), mode, fromDb, toDb);

        public static float[] Make(int frames, FadeMode mode, float fromDb, float toDb)
        {
            // Zero or one frame returns a single entry holding the start gain only.
            if (frames <= 1) return new[] { DbToLinear(fromDb) };

            float fromLin = DbToLinear(fromDb);
            float toLin = DbToLinear(toDb);
            var curve = new float[frames];
            // t runs from 0 at the first frame to exactly 1 at the last, so the curve ends on
            // toDb.
            float maxIdx = frames - 1;
            float deltaLin = toLin - fromLin;

            switch (mode)
            {
                case FadeMode.Linear:
                    float stepLin = deltaLin / maxIdx;
                    for (int i = 0; i < frames; i++) curve[i] = fromLin + stepLin * i;
                    break;
                case FadeMode.SlowIn:
                    for (int i = 0; i < frames; i++)
                    {
                        float t = i / maxIdx;
                        // Quadratic ease-in, which at the midpoint has covered a quarter of the
                        // change.
                        curve[i] = fromLin + deltaLin * (t * t);
                    }
                    break;
                case FadeMode.SlowOut:
                    for (int i = 0; i < frames; i++)
                    {
                        float t = i / maxIdx;
                        // The mirror shape 2t − t², which at the midpoint has covered three
                        // quarters of the change.
                        curve[i] = fromLin + deltaLin * (2f * t - t * t);
                    }
                    break;
            }
            return curve;
        }

        /// <summary>
        /// Anything at or below SilenceDb maps to exact zero, so fades to SilenceDb end in true
        /// silence.
        /// </summary>
        public static float DbToLinear(float db) => db > SilenceDb
            ? MathF.Pow(10f, db / 20f)
            : 0f;
    }
}
