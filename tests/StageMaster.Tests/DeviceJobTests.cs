using static StageMaster.Tests.Support;

namespace StageMaster.Tests;

/// <summary>File playback and the input recorder, through the stand-in devices.</summary>
public class DeviceJobTests
{
    /// <summary>
    /// xUnit builds the class anew for each test, so each test writes into its own temporary
    /// folder.
    /// </summary>
    private readonly string _dir = TempDir();

    [Fact]
    public void Playback_PlaysEveryTrackToTheEndOnTheDefaultOutput()
    {
        Sine(_dir, "a.wav", 48000, 1.0, 0.5f, 440);
        Sine(_dir, "b.wav", 48000, 0.3, 0.4f, 300, 0);
        var env = new Dictionary<string, string> { ["STANDIN_OUTPUT_WAV"] = Path.Combine(_dir, "out.wav") };

        // Track 1 plays a.wav from 0.1 to 0.5 s (0.4 s) at -6 dB with 0.1 s fades. --track starts
        // track 2, and its trailing 1 0 map file channel 0 to output index 1 and file channel 1 to
        // index 0.
        var (code, _, err) = Run(_dir, env,
            "a.wav", "--in", "0.1", "--out", "0.5", "--fade-in", "0.1", "--fade-out", "0.1", "--gain", "-6",
            "--track", "b.wav", "1", "0");

        Assert.True(code == 0, err);
        var (format, output) = ReadWav(Path.Combine(_dir, "out.wav"));
        Assert.Equal((48000, 2), (format.SampleRate, format.Channels));
        // The output may pull silent blocks before play starts: times count from the first sound.
        var frames = Enumerable.Range(0, output.Length / 2).Where(f => output[2 * f] != 0 || output[2 * f + 1] != 0).ToArray();
        // The first frame of play is taken to be the one before the first non-zero frame, because
        // a fade from silence starts on a zero sample.
        var start = (frames[0] - 1) / 48000.0;
        // From first to last sound spans track 1's 0.4 s cut; 0.005 s allows 240 frames of slack
        // at 48 kHz.
        Assert.Equal(0.4, (frames[^1] - frames[0]) / 48000.0, 0.005);
        // Track 1: -6 dB, faded in and out, on channel 1; track 2 mapped from file channel 1 to output 2.
        Assert.Equal(0.25, Level(output, 2, 0, 440, 48000, start + 0.15, start + 0.25), 0.01);
        // The first and last 20 ms lie inside the fades, so the level there stays low.
        Assert.True(Level(output, 2, 0, 440, 48000, start, start + 0.02) < 0.05);
        Assert.True(Level(output, 2, 0, 440, 48000, start + 0.38, start + 0.4) < 0.05);
        // Track 2 has no gain or fade, so its 0.4 amplitude reaches output index 1 unchanged for
        // its 0.3 s.
        Assert.Equal(0.4, Level(output, 2, 1, 300, 48000, start, start + 0.3), 0.01);
        Assert.True(Level(output, 2, 0, 300, 48000, start, start + 0.3) < 0.01);
        Assert.True(Level(output, 2, 1, 440, 48000, start, start + 0.4) < 0.01);

        // --gain as the last argument has no value, so the run is refused with exit code 1 and a
        // message asking for a dB value after --gain.
        var refused = Run(_dir, env, "a.wav", "--gain");
        Assert.Equal(1, refused.Code);
        Assert.Contains("--gain の後に dB 値を指定してください", refused.Err);
    }

    [Fact]
    public void Input_MetersAndRecordsTheChosenChannels()
    {
        // The microphone signal is 440 Hz at 0.5 on the left and silence on the right.
        var input = Sine(_dir, "in.wav", 48000, 0.5, 0.5f, 440, 0);
        var env = new Dictionary<string, string> { ["STANDIN_INPUT_WAV"] = input };
        using var recorder = new NdjsonProcess(_dir, "--input", env);
        recorder.Next("ready");

        // Recording needs an open input, so this request gets an error event.
        recorder.Send("""{"command":"start-rec","folder":"rec","channels":[1]}""");
        Assert.Equal("input is not open", (string?)recorder.Next("error")["message"]);
        recorder.Send("""{"command":"list-inputs"}""");
        var inputs = recorder.Next("inputs");
        var ids = inputs["devices"]!.AsArray().Select(d => (string)d!["id"]!).ToArray();
        // Ids carry a backend prefix plus the ASIO driver name or the WASAPI endpoint id, and the
        // ASIO driver is listed first.
        Assert.Equal(["asio:Stand-in ASIO", "wasapi:standin-capture"], ids);
        Assert.Equal("wasapi:standin-capture", (string?)inputs["defaultId"]);

        recorder.Send("""{"command":"open","id":"wasapi:standin-capture"}""");
        var opened = recorder.Next("input-opened");
        Assert.Equal((2, 48000), ((int)opened["channels"]!, (int)opened["sampleRate"]!));
        // Early column events may carry silence, so the test waits for the first one with a
        // positive left peak.
        var peaks = recorder.Next("input-cols", e => (float)e["peaks"]![0]! > 0)["peaks"]!.AsArray();
        Assert.Equal(0.5, (float)peaks[0]!, 0.01);
        Assert.True((float)peaks[1]! < 0.001);
        // With a device open, a missing folder is the next thing refused.
        recorder.Send("""{"command":"start-rec","channels":[2]}""");
        Assert.Equal("folder required", (string?)recorder.Next("error")["message"]);
        recorder.Send("""{"command":"start-rec","folder":"rec","channels":[1],"name":"take"}""");
        recorder.Next("rec-started");
        recorder.During(600);
        recorder.Send("""{"command":"stop-rec"}""");
        var file = recorder.Next("rec-stopped")["files"]![0]!;
        // The take must last between 0.5 and 1.0 s, which brackets the time between rec-started
        // and stop-rec.
        Assert.InRange((double)file["seconds"]!, 0.5, 1.0);
        // Each recorded channel gets its own file, named from the take name and the 1-based
        // channel number.
        var (format, take) = ReadWav(Path.Combine(_dir, "rec", "take_ch1.wav"));
        Assert.Equal((48000, 1, 24), (format.SampleRate, format.Channels, format.BitsPerSample));
        // The take keeps the input's 0.5 amplitude of 440 Hz.
        Assert.Equal(0.5, Level(take, 1, 0, 440, 48000, 0, 0.5), 0.01);

        recorder.Send("""{"command":"open","id":"asio:Stand-in ASIO","rate":96000}""");
        opened = recorder.Next("input-opened");
        Assert.Equal((8, 96000), ((int)opened["channels"]!, (int)opened["sampleRate"]!));
        recorder.Send("""{"command":"close"}""", """{"command":"quit"}""");
        // After quit the process exits with code 0.
        Assert.Equal(0, recorder.Close());
    }
}
