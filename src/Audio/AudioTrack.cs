/*
 * Builds one track's playback timeline. Prepare reads each FileSegment through the reader at the
 * hardware sample rate and checks its in, out and fade points. It copies the cut audio into a
 * buffer interleaved by hardware channel, with pre and post silence around it. A pan spread or a
 * direct channel mapping is written into that buffer, and then a fade and gain envelope is
 * multiplied onto the channels that were written. The segment buffers are joined in order into
 * TimelineBuffer, and TotalFrames and Format describe it until Release clears them.
 */
using StageMaster.Diagnostics;

namespace StageMaster.Audio
{
    /// <summary>
    /// Prepare でタイムラインバッファ（フェード・パン焼き込み済み）を構築する。
    /// </summary>
    public sealed class AudioTrack
    {
        /// <summary>
        /// The GainDb setter clamps to this range, so setting 20 stores 12 and setting -100 stores
        /// -60.
        /// </summary>
        public const float MinGainDb = -60f;
        public const float MaxGainDb = 12f;

        private float _gainDb;

        public int Id { get; }
        public float GainDb
        {
            get => _gainDb;
            set => _gainDb = Math.Clamp(value, MinGainDb, MaxGainDb);
        }
        /// <summary>
        /// Converts dB to amplitude: -6 dB gives about 0.501, and 12 dB gives about 3.98.
        /// </summary>
        public float GainLinear => MathF.Pow(10f, _gainDb / 20f);

        public FadeMode FadeInMode { get; set; }
        public FadeMode FadeOutMode { get; set; }
        /// <summary>
        /// Maps a file channel index to a hardware channel index. A null map means identity. A
        /// negative entry, or a file channel past the array's end, drops that channel. The pan path
        /// uses it only to place the front pair.
        /// </summary>
        public int[]? ChannelMap { get; set; }

        public IReadOnlyList<PanKeyframe> PanKeyframes { get; set; } = Array.Empty<PanKeyframe>();
        public FadeMode PanCurveMode { get; set; }
        /// <summary>
        /// The first of two adjacent hardware channels used as back left and right when panning;
        /// null leaves the back corners unwritten.
        /// </summary>
        public int? PanBackChannelStart { get; set; }

        // ---- Prepare 後に確定する値（読み取り専用）----
        public float[]? TimelineBuffer { get; private set; }
        public int TotalFrames { get; private set; }
        public HwFormat? Format { get; private set; }
        /// <summary>
        /// Gives 0 before any Prepare and after Release, because Format is null then.
        /// </summary>
        public double Duration => Format is { SampleRate: > 0 } f ? TotalFrames / f.SampleRate : 0;

        public AudioTrack(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Replaces the previous timeline on each call. If a segment throws, the exception
        /// propagates with TimelineBuffer null, TotalFrames 0 and Format already set to hw.
        /// </summary>
        public void Prepare(IReadOnlyList<FileSegment> segments, HwFormat hw, IAudioFileReader reader)
        {
            // An empty list returns early and leaves any earlier buffer, frame count and format as
            // they were.
            if (segments.Count == 0) return;

            TimelineBuffer = null;
            TotalFrames = 0;
            Format = hw;

            if (segments.Count == 1)
            {
                TimelineBuffer = BuildBuffer(segments[0], hw, reader);
            }
            else
            {
                // Each segment is built on its own and then copied back to back; nulling each part
                // after its copy lets that array be collected while the combined buffer exists.
                var parts = new float[segments.Count][];
                int total = 0;
                for (int i = 0; i < segments.Count; i++)
                {
                    parts[i] = BuildBuffer(segments[i], hw, reader);
                    total += parts[i].Length;
                }
                var combined = new float[total];
                int offset = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i].CopyTo(combined, offset);
                    offset += parts[i].Length;
                    parts[i] = null!;
                }
                TimelineBuffer = combined;
            }

            // For example, 96,000 floats on 2 hardware channels give 48,000 frames.
            TotalFrames = hw.ChannelCount > 0 ? TimelineBuffer.Length / hw.ChannelCount : 0;

            string names = string.Join(" → ", segments.Select(s => System.IO.Path.GetFileName(s.FilePath)));
            Log.D($"[Track {Id}] タイムライン構築: {names}  {Duration:F3}s ({TotalFrames} frames)");
        }

        /// <summary>
        /// タイムラインバッファとフォーマットを解放する。
        /// </summary>
        public void Release()
        {
            TimelineBuffer = null;
            TotalFrames = 0;
            Format = null;
        }

        // ---- バッファ構築 ----

        private float[] BuildBuffer(FileSegment segment, HwFormat hw, IAudioFileReader reader)
        {
            // The result is laid out as preFrames of silence, then audioFrames of cut audio, then
            // postFrames of silence, at hw rate and interleaved over hwCh channels.
            int hwCh = hw.ChannelCount;
            double sr = hw.SampleRate;

            AudioFileData file;
            // The reader is asked for data at the hardware rate, so the frame indexes below use sr
            // directly. Other exceptions are wrapped as FileReadFailed, while an EngineException
            // passes through unchanged.
            try { file = reader.Read(segment.FilePath, sr); }
            catch (Exception ex) when (ex is not EngineException)
            {
                throw new EngineException(EngineErrorKind.FileReadFailed,
                    $"ファイルを読み込めません: {segment.FilePath} ({ex.Message})");
            }

            int fileCh = file.ChannelCount;
            double fileDuration = file.Duration;
            double outTime = segment.OutTime ?? fileDuration;

            // The checks run in order (negative in point, out point past the file end, reversed or
            // equal points), so only the first failure is reported.
            if (segment.InTime < 0)
                throw new EngineException(EngineErrorKind.InvalidInPoint,
                    $"In点は 0 以上（指定値: {segment.InTime}秒）");
            if (outTime > fileDuration)
                throw new EngineException(EngineErrorKind.InvalidOutPoint,
                    $"Out点 {outTime:F3}秒 > ファイル長 {fileDuration:F3}秒");
            if (segment.InTime >= outTime)
                throw new EngineException(EngineErrorKind.InOutReversed,
                    $"In点 {segment.InTime:F3}秒 ≥ Out点 {outTime:F3}秒");

            // Both values truncate toward zero. For example, In 1.5 s and Out 2.75 s at 48,000 Hz
            // give inFrame 72,000 and cutFrames 60,000.
            int inFrame = (int)(segment.InTime * sr);
            int cutFrames = (int)((outTime - segment.InTime) * sr);
            double segDuration = cutFrames / sr;

            // The 1 ms slack lets fades that exactly fill the segment pass despite frame
            // truncation of segDuration.
            if (segment.FadeInTime + segment.FadeOutTime > segDuration + 0.001)
            {
                double total = segment.FadeInTime + segment.FadeOutTime;
                throw new EngineException(EngineErrorKind.FadesTooLong,
                    $"FadeIn {segment.FadeInTime:F3}s + FadeOut {segment.FadeOutTime:F3}s = " +
                    $"{total:F3}s > セグメント尺 {segDuration:F3}s");
            }

            int preFrames = (int)(segment.PreTime * sr);
            int postFrames = (int)(segment.PostTime * sr);
            // Clamps to the samples actually present after inFrame. For example, a 100,000-frame
            // file with inFrame 90,000 and cutFrames 20,000 yields 10,000, and the result is never
            // negative.
            int audioFrames = Math.Max(0, Math.Min(cutFrames, file.FrameCount - inFrame));
            int totalFrames = preFrames + audioFrames + postFrames;

            Log.D($"[Track {Id}] {System.IO.Path.GetFileName(segment.FilePath)} {fileCh}ch {(int)sr}Hz {fileDuration:F3}s" +
                $"  In:{segment.InTime:F3} Out:{outTime:F3} Gain:{GainDb:F1}dB");

            // The new array starts at zero, so the padding and any channel that receives no audio
            // stay silent.
            var hwBuf = new float[totalFrames * hwCh];
            var audioHwChannels = new List<int>();

            // Panning is used only when MakeLrFb returns a value and the file is mono or stereo;
            // otherwise the ChannelMap route below is taken.
            var pan = PanCurve.MakeLrFb(PanKeyframes, PanCurveMode, audioFrames, sr);
            if (pan is { } pv && fileCh <= 2)
            {
                audioHwChannels = FillPanAudio(file, hwBuf, hwCh, preFrames, audioFrames, inFrame, fileCh, pv, audioHwChannels);
            }
            else
            {
                for (int fileChIdx = 0; fileChIdx < fileCh; fileChIdx++)
                {
                    // For example, cm = {2, -1} sends file channel 0 to hardware 2 and drops
                    // channel 1. Indexes at or beyond hwCh are skipped.
                    int hwChIdx = ChannelMap is { } cm
                        ? (fileChIdx < cm.Length && cm[fileChIdx] >= 0 ? cm[fileChIdx] : -1)
                        : fileChIdx;
                    if (hwChIdx < 0 || hwChIdx >= hwCh) continue;
                    for (int f = 0; f < audioFrames; f++)
                        hwBuf[(preFrames + f) * hwCh + hwChIdx] += file.Samples[(inFrame + f) * fileCh + fileChIdx];
                    // File channels mapped to one hardware channel sum there and share one envelope.
                    if (!audioHwChannels.Contains(hwChIdx)) audioHwChannels.Add(hwChIdx);
                }
            }

            float inGainDb = segment.InGainDb ?? 0;
            float outGainDb = segment.OutGainDb ?? 0;
            // The fade-out gets at most the frames left after the fade-in. For example, 1,000
            // audio frames with a fade-in of 800 and a fade-out of 500 become 800 and 200.
            int fadeInFrames = Math.Min((int)(segment.FadeInTime * sr), audioFrames);
            int fadeOutFrames = Math.Min((int)(segment.FadeOutTime * sr), audioFrames - fadeInFrames);

            // A missing side borrows the other, so the body stays level. For example, InGainDb -6
            // with OutGainDb null gives a body of -6 to -6 dB, while the fade-out still starts
            // from 0 dB.
            float effIn = segment.InGainDb ?? segment.OutGainDb ?? 0f;
            float effOut = segment.OutGainDb ?? segment.InGainDb ?? 0f;

            if (fadeInFrames > 0 || fadeOutFrames > 0)
            {
                // フェード中は本編ゲインを使わず専用カーブに切り替える。
                int bodyLen = audioFrames - fadeInFrames - fadeOutFrames;
                // The envelope is fade-in, then body, then fade-out. The body uses FadeInMode, and
                // the fade-in rises from SilenceDb (exactly 0) to inGainDb.
                var envelope = new float[audioFrames];
                if (bodyLen > 0)
                    Array.Copy(FadeCurve.Make(bodyLen, FadeInMode, effIn, effOut), 0,
                               envelope, fadeInFrames, bodyLen);
                if (fadeInFrames > 0)
                    Array.Copy(FadeCurve.Make(fadeInFrames, FadeInMode, FadeCurve.SilenceDb, inGainDb), envelope, fadeInFrames);
                if (fadeOutFrames > 0)
                    Array.Copy(FadeCurve.Make(fadeOutFrames, FadeOutMode, outGainDb, FadeCurve.SilenceDb),
                               0, envelope, audioFrames - fadeOutFrames, fadeOutFrames);

                // Only the channels that received audio are scaled.
                ApplyEnvelope(hwBuf, hwCh, preFrames, audioFrames, audioHwChannels, envelope);

                string fadeInLog = fadeInFrames > 0 ? $"{segment.FadeInTime:F3}s[{FadeInMode.ToRawValue()}]-∞dB→{(segment.InGainDb ?? 0):+0.0;-0.0}dB" : "なし";
                string fadeOutLog = fadeOutFrames > 0 ? $"{segment.FadeOutTime:F3}s[{FadeOutMode.ToRawValue()}]{(segment.OutGainDb ?? 0):+0.0;-0.0}dB→-∞dB" : "なし";
                Log.D($"[Track {Id}] FadeIn:{fadeInLog}  FadeOut:{fadeOutLog}  Body:{effIn:+0.0;-0.0}dB→{effOut:+0.0;-0.0}dB");
            }
            else if (inGainDb != 0 || outGainDb != 0)
            {
                // With no fades but a nonzero edge gain, the whole cut ramps from effIn to effOut;
                // when both gains are 0 dB the samples are left at unity.
                float[] rampEnv = FadeCurve.Make(audioFrames, FadeInMode, effIn, effOut);
                ApplyEnvelope(hwBuf, hwCh, preFrames, audioFrames, audioHwChannels, rampEnv);
                Log.D($"[Track {Id}] Ramp[{FadeInMode.ToRawValue()}]: gainDB{effIn:+0.0;-0.0}dB→gainDB{effOut:+0.0;-0.0}dB");
            }

            if (segment.PreTime > 0 || segment.PostTime > 0)
                Log.D($"[Track {Id}] Pre:{segment.PreTime:F3}s Post:{segment.PostTime:F3}s " +
                    $"Total:{segment.PreTime + segDuration + segment.PostTime:F3}s");

            return hwBuf;
        }

        /// <summary>
        /// envelope is indexed per frame and needs at least audioFrames entries; each listed
        /// channel is multiplied by the same value.
        /// </summary>
        private static void ApplyEnvelope(
            float[] buffer, int hwCh, int preFrames, int audioFrames,
            List<int> channels, float[] envelope)
        {
            foreach (int hwChIdx in channels)
                for (int f = 0; f < audioFrames; f++) buffer[(preFrames + f) * hwCh + hwChIdx] *= envelope[f];
        }

        private List<int> FillPanAudio(
            AudioFileData file, float[] hwBuf, int hwCh, int preFrames,
            int audioFrames, int inFrame, int fileCh, PanEnvelope pan, List<int> audioHwChannels)
        {
            // The front pair defaults to hardware 0 and 1. A valid cm[0] moves FL there, and FR
            // uses a valid cm[1] for stereo or else cm[0] + 1; for example, cm = {4} gives 4 and
            // 5.
            int? frontFlIdx = 0, frontFrIdx = 1;
            if (ChannelMap is { } cm && cm.Length > 0 && cm[0] >= 0)
            {
                frontFlIdx = cm[0];
                frontFrIdx = fileCh == 2 && cm.Length > 1 && cm[1] >= 0 ? cm[1] : cm[0] + 1;
            }

            int? backLIdx = PanBackChannelStart;
            int? backRIdx = backLIdx is { } v ? v + 1 : null;

            // Each corner gets one gain array, indexed per audio frame in Apply.
            var gains = PanCurve.ComputeCornerGains(pan.Lr, pan.Fb, pan.Gain);

            // A mono source feeds all four corners from channel 0. For stereo, the left channel
            // feeds FL and BL and the right channel feeds FR and BR.
            if (fileCh == 1)
            {
                Apply(0, frontFlIdx, gains.Fl);
                Apply(0, frontFrIdx, gains.Fr);
                Apply(0, backLIdx, gains.Bl);
                Apply(0, backRIdx, gains.Br);
            }
            else
            {
                Apply(0, frontFlIdx, gains.Fl);
                Apply(1, frontFrIdx, gains.Fr);
                Apply(0, backLIdx, gains.Bl);
                Apply(1, backRIdx, gains.Br);
            }

            // Corners can land on the same hardware channel, for example FR at cm[0] + 1 equal to
            // PanBackChannelStart. Removing duplicates keeps ApplyEnvelope from scaling that
            // channel twice.
            audioHwChannels = audioHwChannels.Distinct().ToList();
            Log.D($"[Track {Id}] パン有効[{PanCurveMode.ToRawValue()}]: " +
                $"front=({Fmt(frontFlIdx)},{Fmt(frontFrIdx)}) back=({Fmt(backLIdx)},{Fmt(backRIdx)})");
            return audioHwChannels;

            // A null or out-of-range channel is skipped. Otherwise the weighted samples are added,
            // so corners that share a channel sum together.
            void Apply(int srcCh, int? hwChIdx, float[] gain)
            {
                if (hwChIdx is not { } hw || hw < 0 || hw >= hwCh) return;
                for (int f = 0; f < audioFrames; f++)
                    hwBuf[(preFrames + f) * hwCh + hw] += file.Samples[(inFrame + f) * fileCh + srcCh] * gain[f];
                audioHwChannels.Add(hw);
            }
        }

        /// <summary>
        /// Prints null as "-" in pan log lines.
        /// </summary>
        internal static string Fmt(int? v) => v?.ToString() ?? "-";
    }
}
