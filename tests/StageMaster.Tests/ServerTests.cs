/*
 * Runs the program in server mode as a child process, writing NDJSON commands to its stdin and
 * waiting for the JSON events it prints. Each test gets its own temp folder with two 0.6 s, 48 kHz
 * sine WAVs: a.wav is mono 440 Hz at 0.5, and b.wav has a 300 Hz left channel at 0.4 and a silent
 * right one. Each test also gets a server that has already reported ready with two output
 * channels. The tests check load, play, pause, seek, gain, recording and device commands, the
 * order of acks and errors, and which events must not appear.
 */
using System.Text.Json.Nodes;
using static StageMaster.Tests.Support;

namespace StageMaster.Tests;

/// <summary>--server through the stand-in devices.</summary>
public sealed class ServerTests : IDisposable
{
    private readonly string _dir = TempDir();
    private readonly NdjsonProcess _server;

    public ServerTests()
    {
        Sine(_dir, "a.wav", 48000, 0.6, 0.5f, 440);
        Sine(_dir, "b.wav", 48000, 0.6, 0.4f, 300, 0);
        _server = new NdjsonProcess(_dir, "--server");
        // The constructor blocks until ready arrives, so every test starts once the server has
        // opened its default device, which has 2 channels.
        Assert.Equal(2, (int)_server.Next("ready")["channelCount"]!);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The extra text is pasted raw inside the JSON object, so it must begin with a comma, as in
    /// ,"masterGain":-6.
    /// </summary>
    private static string Load(string session, string tracks, string extra = "") =>
        $$"""{"command":"load","session":"{{session}}","tracks":{{tracks}}{{extra}}}""";

    /// <summary>
    /// The second track is routed with channelMap [1]. The recording test expects b.wav's tone in
    /// the second output file.
    /// </summary>
    private const string TwoTracks = """[{"segments":[{"file":"a.wav"}]},{"channelMap":[1],"segments":[{"file":"b.wav"}]}]""";

    /// <summary>
    /// Waits for the next error event and returns its message. The test fails if none arrives
    /// within the default 10 s.
    /// </summary>
    private string Error() => (string)_server.Next("error")["message"]!;

    /// <summary>
    /// The rms values are compared against dB thresholds such as -120 and -20.
    /// </summary>
    private static double Rms(JsonObject meter, int channel) => (double)meter["rms"]![channel]!;

    [Fact]
    public void Server_LoadsPlaysAndRecordsASessionAndSwitchesDevices()
    {
        // -6 dB scales the amplitude by about 0.5, so a.wav's 0.5 becomes about 0.25 and b.wav's
        // 0.4 becomes about 0.2, as checked below.
        _server.Send(Load("s", TwoTracks, ""","masterGain":-6"""));
        _server.Next("ack");
        var loaded = _server.Next("loaded");
        // The duration is the 0.6 s length of the files, and track ids run from 1 in load order.
        Assert.Equal(0.6, (double)loaded["duration"]!, 0.001);
        Assert.Equal("[1,2]", loaded["trackIds"]!.ToJsonString());

        // Both commands go out together. recording-started lists one file per output channel.
        _server.Send("""{"command":"start-recording","folder":"rec"}""", """{"command":"play","session":"s"}""");
        Assert.Equal(2, _server.Next("recording-started")["files"]!.AsArray().Count);
        // The load ack was already taken, so this picks the play ack by its command field and
        // skips anything in between.
        _server.Next("ack", e => (string?)e["command"] == "play");
        _server.Next("time-pos");
        _server.Next("meter", e => (int)e["track"]! == 2);
        // An rms above -120 on output 0 shows that signal reached the mix.
        _server.Next("master-meter", e => Rms(e, 0) > -120);
        _server.Next("eof");
        // Recording stops only after eof, so the files hold the whole 0.6 s of playback.
        _server.Send("""{"command":"stop-recording"}""");
        var files = _server.Next("recording-stopped")["files"]!.AsArray().Select(f => (string)f!).ToArray();
        Assert.Equal(2, files.Length);
        // One 24-bit file per output channel, holding the mix after the -6 dB master gain.
        var (format, left) = ReadWav(Path.Combine(_dir, files[0]));
        var (_, right) = ReadWav(Path.Combine(_dir, files[1]));
        Assert.Equal((48000, 1, 24), (format.SampleRate, format.Channels, format.BitsPerSample));
        // Recording may begin before playback, so the tone is measured over 0.6 s from the first
        // nonzero sample of the left file.
        var start = Array.FindIndex(left, v => v != 0) / 48000.0;
        Assert.Equal(0.25, Level(left, 1, 0, 440, 48000, start, start + 0.6), 0.01);
        Assert.Equal(0.2, Level(right, 1, 0, 300, 48000, start, start + 0.6), 0.01);

        _server.Send("""{"command":"list-devices"}""");
        var devices = _server.Next("devices");
        var names = devices["devices"]!.AsArray().Select(d => (string)d!["name"]!).ToArray();
        Assert.Equal(["Stand-in ASIO (ASIO, 8ch)", "Stand-in Speakers (WASAPI, 2ch)"], names);
        // defaultId is 2, and sending id 0 below brings device-changed back with id 2 and 2
        // channels.
        Assert.Equal(2, (int)devices["defaultId"]!);
        _server.Send("""{"command":"set-device","id":1}""");
        Assert.Equal(8, (int)_server.Next("device-changed")["channelCount"]!);
        _server.Send("""{"command":"set-device","id":0}""");
        var back = _server.Next("device-changed");
        Assert.Equal((2, 2), ((int)back["id"]!, (int)back["channelCount"]!));
        // quit is answered with bye, and the process then exits with code 0.
        _server.Send("""{"command":"quit"}""");
        _server.Next("bye");
        Assert.Equal(0, _server.Close());
    }

    [Fact]
    public void Server_ControlsAPlayingSessionAndReportsBadCommands()
    {
        // A 3 s file keeps playback running while the control commands are sent.
        Sine(_dir, "long.wav", 48000, 3, 0.5f, 440);
        _server.Send(Load("s", """[{"segments":[{"file":"long.wav"}]},{"channelMap":[1],"segments":[{"file":"long.wav"}]}]"""),
            """{"command":"play","session":"s"}""");
        _server.Next("loaded");
        // Waits until output 0 is louder than -20 dB so that playback is audible before it is
        // paused.
        _server.Next("master-meter", e => Rms(e, 0) > -20);

        _server.Send("""{"command":"pause","session":"s"}""");
        _server.Next("ack", e => (string?)e["command"] == "pause");
        // The two time-pos events are compared as JSON text, and equal times show that the
        // position holds while paused.
        var paused = _server.Next("time-pos")["time"]!.ToJsonString();
        Assert.Equal(paused, _server.Next("time-pos")["time"]!.ToJsonString());
        // A time-pos of at least 2 after the seek ack shows that the seek took effect after the
        // resume.
        _server.Send("""{"command":"resume","session":"s"}""", """{"command":"seek","session":"s","time":2}""");
        _server.Next("ack", e => (string?)e["command"] == "seek");
        Assert.True((double)_server.Next("time-pos")["time"]! >= 2);

        // Track 1 plays on output 1, track 2 on output 2; the master meter follows each gain.
        _server.Send("""{"command":"seek","session":"s","time":0}""", """{"command":"set-gain","session":"s","track":1,"gain":-60}""");
        _server.Next("master-meter", e => Rms(e, 0) < -60 && Rms(e, 1) > -20);
        // With no track given, the expected meters put both outputs between -60 and -40 dB. Track
        // 1 rises from -60, and track 2 falls from full level.
        _server.Send("""{"command":"set-gain","session":"s","gain":-40}""");
        _server.Next("master-meter", e => Rms(e, 0) is > -60 and < -40 && Rms(e, 1) < -40);
        _server.Send("""{"command":"set-master-gain","session":"s","gain":12}""");
        // +12 dB master gain lifts output 1 from below -40 into the -40 to -20 range.
        _server.Next("master-meter", e => Rms(e, 1) is > -40 and < -20);

        _server.Send("""{"command":"stop","session":"s"}""");
        _server.Next("ack", e => (string?)e["command"] == "stop");
        // During collects every event for 300 ms. After stop, none of them may be time-pos or eof.
        Assert.DoesNotContain(_server.During(300), e => (string?)e["event"] is "time-pos" or "eof");
        // play sent right after unload must fail because the session is gone.
        _server.Send("""{"command":"unload","session":"s"}""", """{"command":"play","session":"s"}""");
        _server.Next("ack", e => (string?)e["command"] == "unload");
        Assert.Equal("session not found: s", Error());

        _server.Send("""{"command":"play"}""");
        Assert.Equal("play requires session", Error());
        _server.Send(Load("m", """[{"segments":[{"file":"missing.wav"}]}]"""));
        Assert.Equal("file not found: missing.wav", Error());
        _server.Send("""{"command":"rewind"}""");
        Assert.Equal("unknown command: rewind", Error());
        // Closing stdin ends the server with code 0. bye can still be read afterwards because
        // events stay queued until taken.
        Assert.Equal(0, _server.Close());
        _server.Next("bye");
    }

    [Fact]
    public void CommandsForALoadingSession_WaitForTheLoadAndRunInOrder()
    {
        // A long 44.1 kHz file takes a while to resample, so the commands arrive during the load.
        Sine(_dir, "slow.wav", 44100, 20, 0.5f, 440, 440);
        // All four commands are sent at once while the 20 s, 44.1 kHz file is still loading.
        _server.Send(Load("s", """[{"segments":[{"file":"slow.wav"}]}]"""),
            """{"command":"set-gain","session":"s","gain":-3}""",
            """{"command":"play","session":"s"}""",
            """{"command":"stop","session":"s"}""");

        _server.Next("ack", e => (string?)e["command"] == "stop");
        // Seen holds every event taken so far. loaded has no command field, so its label ends in a
        // space.
        var replies = _server.Seen.Where(e => (string?)e["event"] is "ack" or "error" or "loaded")
            .Select(e => $"{e["event"]} {e["command"]}").ToArray();
        // No error appears in the list, so set-gain and play waited for the load instead of
        // failing with session not found.
        Assert.Equal(["ack load", "loaded ", "ack set-gain", "ack play", "ack stop"], replies);
    }

    [Fact]
    public void Eof_ComesOncePerPlayOrSeekBackAndNotAfterStop()
    {
        _server.Send(Load("s", TwoTracks), """{"command":"play","session":"s"}""");
        _server.Next("eof");
        // After one eof, no second one may come in the next 400 ms.
        Assert.DoesNotContain(_server.During(400), e => (string?)e["event"] == "eof");
        // Seeking back from the end plays on: time-pos again, then one more eof.
        _server.Send("""{"command":"seek","session":"s","time":0}""");
        _server.Next("time-pos");
        _server.Next("eof");
        // play after eof starts again and gives exactly one more eof.
        _server.Send("""{"command":"play","session":"s"}""");
        _server.Next("eof");
        // After stop, the seek to 0.3 must not restart playback. The 1 s window is longer than the
        // 0.3 s that remain, so a restart would show time-pos or eof.
        _server.Send("""{"command":"play","session":"s"}""", """{"command":"stop","session":"s"}""", """{"command":"seek","session":"s","time":0.3}""");
        _server.Next("ack", e => (string?)e["command"] == "seek");
        Assert.DoesNotContain(_server.During(1000), e => (string?)e["event"] is "eof" or "time-pos");
    }

    [Fact]
    public void SetDevice_DiscardsTheSessions()
    {
        _server.Send(Load("s", TwoTracks));
        _server.Next("loaded");
        // play sent after set-device shows that the loaded session did not survive the device
        // change.
        _server.Send("""{"command":"set-device","id":1}""", """{"command":"play","session":"s"}""");
        Assert.Equal(8, (int)_server.Next("device-changed")["channelCount"]!);
        Assert.Equal("session not found: s", Error());
    }

    [Fact]
    public void FailedLoad_ReportsTrackPrepareFailedAndLeavesNoSession()
    {
        // The out point of 5 s lies past the end of the 0.6 s file. The failed load is reported,
        // and play then finds no session.
        _server.Send(Load("s", """[{"segments":[{"file":"a.wav","out":5}]}]"""), """{"command":"play","session":"s"}""");
        Assert.StartsWith("track prepare failed: Out点", Error());
        Assert.Equal("session not found: s", Error());
    }
}
