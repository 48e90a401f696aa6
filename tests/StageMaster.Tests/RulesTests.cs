/*
 * Calls the library in-process to pin down the rules the jobs build on: command line parsing,
 * track preparation, fade and pan curves, mixdown bus width, WAV writing at each bit depth, and
 * meter analysis. Track tests read through ConstantReader instead of files. They use a hardware
 * rate of 1000 Hz, so frame counts read as milliseconds.
 */
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Cli;
using StageMaster.Server;
using static StageMaster.Tests.Support;

namespace StageMaster.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RulesTests
{
    private readonly string _dir = TempDir();

    /// <summary>Hands Prepare a file of constant samples without touching the disk.</summary>
    private sealed class ConstantReader(int channels, int frames, float value = 1f) : IAudioFileReader
    {
        /// <summary>
        /// Ignores the path and returns channels × frames copies of value at the requested rate;
        /// 1000 frames at 1000 Hz make a 1 s file.
        /// </summary>
        public AudioFileData Read(string path, double targetSampleRate) =>
            new(Enumerable.Repeat(value, channels * frames).ToArray(), channels, targetSampleRate);
    }

    [Fact]
    public void CommandLine_SegmentFlagsTracksAndChannelMaps()
    {
        // Real files are needed because the parser refuses missing paths.
        var a = Sine(_dir, "a.wav", 8000, 0.1, 0.5f, 100);
        var b = Sine(_dir, "b.wav", 8000, 0.1, 0.5f, 100);

        // --append adds a segment to the same track, and the segment flags after it set that
        // segment. --gain and --fade set the track, and the bare numbers after a flag's value
        // become its channel map. --track starts a second track. The trailing --bogus does not
        // cause a refusal.
        var specs = CommandLineParser.Parse([a, "--in", "1", "--append", b, "--in", "2", "--fade-out", "0.5", "--gain", "-3",
            "2", "3", "--fade", "slowIn", "--track", b, "--post", "1", "0", "--bogus"]);

        Assert.Equal(2, specs.Count);
        // A fade time that is not given is 0.
        Assert.Equal((1.0, 0.0), (specs[0].Segments[0].InTime, specs[0].Segments[0].FadeOutTime));
        Assert.Equal((2.0, 0.5), (specs[0].Segments[1].InTime, specs[0].Segments[1].FadeOutTime));
        Assert.Equal((-3f, FadeMode.SlowIn), (specs[0].GainDb, specs[0].Fade));
        Assert.Equal([2, 3], specs[0].ChannelMap!);
        // Gain defaults to 0 dB.
        Assert.Equal((0f, 1.0), (specs[1].GainDb, specs[1].Segments[0].PostTime));
        Assert.Equal([0], specs[1].ChannelMap!);
        // With no trailing numbers the map stays null.
        Assert.Null(CommandLineParser.Parse([a]).Single().ChannelMap);

        // The refused cases are: no arguments; a missing file; --track with no file or with a flag
        // in its place; and a flag whose value is missing, not a number or not a fade name.
        string[][] refused =
        [
            [], [Path.Combine(_dir, "none.wav")], [a, "--track"], [a, "--track", "--gain", "1"],
            [a, "--in"], [a, "--out", "later"], [a, "--gain", "loud"], [a, "--fade", "fast"],
        ];
        foreach (var args in refused)
            Assert.StartsWith("Error: ", Assert.Throws<CommandLineException>(() => CommandLineParser.Parse(args)).Message);
    }

    [Fact]
    public void Prepare_ChecksInOutAndFadesAndAddsPreAndPostSilence()
    {
        // 2 hardware channels at 1000 Hz, fed a mono 1 s file of constant samples.
        var hw = new HwFormat(2, 1000);
        var reader = new ConstantReader(1, 1000);
        // Returns the kind of the EngineException that Prepare throws for a lone segment.
        EngineErrorKind Refused(FileSegment s) =>
            Assert.Throws<EngineException>(() => new AudioTrack(1).Prepare([s], hw, reader)).Kind;

        Assert.Equal(EngineErrorKind.InvalidInPoint, Refused(new() { FilePath = "x", InTime = -0.1 }));
        // An out point of 1.5 s lies past the end of the 1 s file.
        Assert.Equal(EngineErrorKind.InvalidOutPoint, Refused(new() { FilePath = "x", OutTime = 1.5 }));
        // An in point equal to the out point counts as reversed.
        Assert.Equal(EngineErrorKind.InOutReversed, Refused(new() { FilePath = "x", InTime = 0.5, OutTime = 0.5 }));
        // The cut runs from 0.5 to 1.0 s, and 0.3 + 0.3 s of fades exceed its 0.5 s.
        Assert.Equal(EngineErrorKind.FadesTooLong, Refused(new() { FilePath = "x", InTime = 0.5, FadeInTime = 0.3, FadeOutTime = 0.3 }));
        var failing = new AudioTrack(1);
        // The real reader fails with FileReadFailed on a missing file.
        Assert.Equal(EngineErrorKind.FileReadFailed, Assert.Throws<EngineException>(() =>
            failing.Prepare([new FileSegment { FilePath = Path.Combine(_dir, "none.wav") }], hw, new NAudioFileReader())).Kind);

        // 0.2 s pre, 0.6 s cut (0.2 to 0.8), 0.1 s post; the mono file goes to hardware channel 1 only.
        var track = new AudioTrack(1) { ChannelMap = [1] };
        track.Prepare([new FileSegment { FilePath = "x", InTime = 0.2, OutTime = 0.8, PreTime = 0.2, PostTime = 0.1, FadeInTime = 0.1 }], hw, reader);
        var buffer = track.TimelineBuffer!;
        // 200 pre + 600 cut + 100 post = 900 frames at 1000 Hz.
        Assert.Equal(900, track.TotalFrames);
        Assert.Equal(0.9, track.Duration, 6);
        // Hardware channel 0 gets nothing across all 900 frames.
        Assert.All(Enumerable.Range(0, 900), f => Assert.Equal(0f, buffer[f * 2]));
        // Frame 199 is pre silence, and 200 is the zero start of the 100-frame fade. Frame 350 is
        // past the fade at full level, and 800 is post silence.
        Assert.Equal((0f, 0f, 1f, 0f), (buffer[199 * 2 + 1], buffer[200 * 2 + 1], buffer[350 * 2 + 1], buffer[800 * 2 + 1]));
        // Frame 250 is halfway through the linear fade.
        Assert.InRange(buffer[250 * 2 + 1], 0.4f, 0.6f);

        // Without fades a lone in gain holds over the whole cut, as it does over the body between fades.
        var held = new AudioTrack(3);
        held.Prepare([new FileSegment { FilePath = "x", InGainDb = -6 }], hw, reader);
        // 10^(-6/20) ≈ 0.5012, on both the first and the last frame.
        Assert.Equal(0.5012f, held.TimelineBuffer![0], 3);
        Assert.Equal(0.5012f, held.TimelineBuffer![999 * 2], 3);

        // Segments join in order; channels mapped outside the hardware are dropped.
        var joined = new AudioTrack(2) { ChannelMap = [5] };
        joined.Prepare([new FileSegment { FilePath = "x" }, new FileSegment { FilePath = "y", OutTime = 0.5 }], hw, reader);
        // 1000 frames from the first segment plus 500 from the second.
        Assert.Equal(1500, joined.TotalFrames);
        // Map target 5 is outside the 2 channels, so everything is silent.
        Assert.All(joined.TimelineBuffer!, v => Assert.Equal(0f, v));

        // Two file channels mapped to one hardware channel sum there under a single fade.
        var folded = new AudioTrack(4) { ChannelMap = [0, 0] };
        folded.Prepare([new FileSegment { FilePath = "x", FadeInTime = 0.1 }], hw, new ConstantReader(2, 1000));
        // Halfway through the 100-frame fade each file channel is near 0.5, and together they sum
        // to about 1.
        Assert.InRange(folded.TimelineBuffer![50 * 2], 0.9f, 1.1f);
        // Past the fade, both channels' 1s sum to 2 on channel 0, and channel 1 gets nothing.
        Assert.Equal((2f, 0f), (folded.TimelineBuffer![500 * 2], folded.TimelineBuffer![500 * 2 + 1]));
    }

    [Fact]
    public void FadeCurves_FollowTheirShapeBetweenTheLevels()
    {
        // Make(count, mode, fromDb, toDb) spans count points, including both ends; a linear fade
        // from silence to 0 dB is linear in amplitude.
        var linear = FadeCurve.Make(5, FadeMode.Linear, FadeCurve.SilenceDb, 0);
        Assert.Equal([0f, 0.25f, 0.5f, 0.75f, 1f], linear);
        // The middle of three points is 0.25 for SlowIn and 0.75 for SlowOut.
        Assert.Equal(0.25f, FadeCurve.Make(3, FadeMode.SlowIn, FadeCurve.SilenceDb, 0)[1], 5);
        Assert.Equal(0.75f, FadeCurve.Make(3, FadeMode.SlowOut, FadeCurve.SilenceDb, 0)[1], 5);
        // Equal levels give a flat curve at that gain.
        Assert.Equal(0.5012f, FadeCurve.Make(4, FadeMode.Linear, -6, -6)[2], 3);
        // The overload that takes seconds and a rate returns one point at the starting level for 0
        // s, not an empty curve.
        Assert.Equal([0.5012f], FadeCurve.Make(0.0, 48000, FadeMode.Linear, -6, 0).Select(v => MathF.Round(v, 4)));
        // Parse ignores case.
        Assert.Equal(FadeMode.SlowOut, FadeModeParser.Parse("SLOWOUT"));
        // An unrecognised name gives Linear rather than an error.
        Assert.Equal(FadeMode.Linear, FadeModeParser.Parse("with-previous"));
    }

    [Fact]
    public void Pan_KeepsPowerAcrossTheCornersAndFollowsKeyframes()
    {
        // The arguments are left-right, front-back and gain values, one of each per frame.
        var gains = PanCurve.ComputeCornerGains([0f, -1f, 1f], [0f, -1f, 1f], [1f, 1f, 0.5f]);
        // At centre with gain 1, each corner gets 0.5, and 4 × 0.5² = 1 keeps the power.
        Assert.Equal((0.5f, 0.5f, 0.5f, 0.5f), (gains.Fl[0], gains.Fr[0], gains.Bl[0], gains.Br[0]));
        // lr -1 with fb -1 puts everything on front left.
        Assert.Equal((1f, 0f, 0f, 0f), (gains.Fl[1], gains.Fr[1], gains.Bl[1], gains.Br[1]));
        // lr 1 with fb 1 at gain 0.5 puts 0.5 on back right only.
        Assert.Equal((0f, 0f, 0f, 0.5f), (gains.Fl[2], gains.Fr[2], gains.Bl[2], gains.Br[2]));

        // Three frames at 2 Hz sit at 0, 0.5 and 1 s. The time-0 keyframe is listed second, yet Lr
        // still runs from its -1 to the time-1 keyframe's 1.
        var pan = PanCurve.MakeLrFb([new PanKeyframe(1, 1, 0, -6), new PanKeyframe(0, -1, 0)], FadeMode.Linear, 3, 2)!.Value;
        Assert.Equal([-1f, 0f, 1f], pan.Lr);
        // The last frame reaches the -6 dB of the time-1 keyframe.
        Assert.Equal(0.5012f, pan.Gain[2], 3);
        // No keyframes give null rather than a flat pan.
        Assert.Null(PanCurve.MakeLrFb([], FadeMode.Linear, 3, 2));

        // From the JSON: the back pair defaults to 2,3 and a keyframe without gain holds the -12 dB before it.
        var json = new TrackJson
        {
            Pan = new PanJson { Keyframes = [new() { Time = 0, Fb = 1, Gain = -12 }, new() { Time = 0.5, Fb = 1 }] },
            Segments = [new() { File = "x" }],
        };
        var track = TrackFactory.Create(1, json);
        track.Prepare(TrackFactory.ToSegments(json), new HwFormat(4, 1000), new ConstantReader(1, 1000));
        // This is frame 900 of the 4-channel interleaved data.
        var back = track.TimelineBuffer!.AsSpan(900 * 4, 4).ToArray().Select(v => MathF.Round(v, 3));
        // -12 dB ≈ 0.2512, split evenly at lr 0 over the back pair: 0.2512 × 0.7071 ≈ 0.178 on
        // channels 2 and 3.
        Assert.Equal([0f, 0f, 0.178f, 0.178f], back);

        // A back pair that starts on the front right sums both corners on that channel.
        var shared = new AudioTrack(2) { PanKeyframes = [new PanKeyframe(0, 0, 0)], PanBackChannelStart = 1 };
        shared.Prepare([new FileSegment { FilePath = "x" }], new HwFormat(4, 1000), new ConstantReader(1, 1000));
        // Each corner gets 0.5: front left on 0, front right plus back left on 1, and back right
        // on 2.
        Assert.Equal([0.5f, 1f, 0.5f, 0f], shared.TimelineBuffer!.AsSpan(0, 4).ToArray());
    }

    [Fact]
    public void MixdownBus_IsWideEnoughForMapsMaterialAndPan()
    {
        // Each track gets one plain segment.
        TrackMixdown.Input Input(AudioTrack track) => new(track, [new FileSegment { FilePath = "x" }]);
        // Every file reports the same media channel count.
        int Width(int mediaChannels, params AudioTrack[] tracks) =>
            TrackMixdown.ComputeHwChannels(tracks.Select(Input).ToArray(), _ => mediaChannels);

        // A mono track on mono material still gives a 2-channel bus.
        Assert.Equal(2, Width(1, new AudioTrack(1)));
        // Material wider than 2 channels widens the bus to match.
        Assert.Equal(6, Width(6, new AudioTrack(1)));
        // Map target 7 needs 8 channels.
        Assert.Equal(8, Width(2, new AudioTrack(1) { ChannelMap = [7, 0] }, new AudioTrack(2)));
        var panned = new AudioTrack(1) { PanKeyframes = [new PanKeyframe(0, 0, 0)] };
        // Panning needs the 4 corner channels.
        Assert.Equal(4, Width(1, panned));
        panned.PanBackChannelStart = 5;
        // A back pair at 5 and 6 needs 7 channels.
        Assert.Equal(7, Width(1, panned));
    }

    /// <summary>
    /// step is one quantum at the integer depth; 32-bit float has none.
    /// </summary>
    [Theory]
    [InlineData(16, 1 / 32767.0)]
    [InlineData(24, 1 / 8388607.0)]
    [InlineData(32, 0.0)]
    public void WavWriter_WritesEachBitDepthWithClipping(int bits, double step)
    {
        // 1.5 and -1.5 lie outside ±1, so they show the clipping.
        float[] samples = [0.5f, -0.25f, 1.5f, -1.5f, 0.1f, 0f];
        var path = Path.Combine(_dir, $"w{bits}.wav");
        // The arguments are 3 channels × 2 frames.
        WavWriter.Write(path, samples, 3, 2, 44100, bits);

        var (format, read) = ReadWav(path);
        Assert.Equal((44100, 3, bits), (format.SampleRate, format.Channels, format.BitsPerSample));
        // With 3 channels the header uses the extensible format.
        Assert.Equal(WaveFormatEncoding.Extensible, format.Encoding);
        // Integer depths clip to ±1, while 32-bit float keeps 1.5 and -1.5.
        float[] expected = bits == 32 ? samples : [0.5f, -0.25f, 1f, -1f, 0.1f, 0f];
        for (var i = 0; i < samples.Length; i++) Assert.Equal(expected[i], read[i], 2 * step + 1e-6);

        // This time 2 channels × 3 frames.
        WavWriter.Write(path, samples, 2, 3, 48000, bits);
        // With 2 channels the plain PCM or IEEE float tag is written.
        Assert.Equal(bits == 32 ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm, ReadWav(path).Format.Encoding);
        // An 8-bit depth is refused.
        Assert.Equal(EngineErrorKind.BufferCreationFailed,
            Assert.Throws<EngineException>(() => WavWriter.Write(path, samples, 2, 3, 48000, 8)).Kind);
    }

    [Fact]
    public void MeterAnalyzer_ReportsRmsPeakAndPhase()
    {
        // Each channel holds 0.5 and -0.5, so RMS and peak are 20·log10(0.5) ≈ -6.02 dB, and the
        // identical channels correlate at 1.
        var same = MeterAnalyzer.Analyze([0.5f, 0.5f, -0.5f, -0.5f], 2);
        Assert.Equal(-6.02f, same.Rms[0], 2);
        Assert.Equal(-6.02f, same.Peak[1], 2);
        Assert.Equal(1f, same.PhaseCorrelation);
        // Opposite signs correlate at -1.
        Assert.Equal(-1f, MeterAnalyzer.Analyze([0.5f, -0.5f, -0.25f, 0.25f], 2).PhaseCorrelation);

        var silent = MeterAnalyzer.Analyze([0f, 0f, 0f], 1);
        // Silence reads as the -120 dB floor.
        Assert.Equal((-120f, -120f), (silent.Rms[0], silent.Peak[0]));
        // A single channel has no correlation.
        Assert.Null(silent.PhaseCorrelation);
        // Two silent channels give 0 rather than null.
        Assert.Equal(0f, MeterAnalyzer.Analyze([0f, 0f], 2).PhaseCorrelation);
        // One sample on 2 channels makes no full frame, and the result has no per-channel values.
        Assert.Empty(MeterAnalyzer.Analyze([0.5f], 2).Rms);
    }
}
