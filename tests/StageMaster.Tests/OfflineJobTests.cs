/*
 * Runs the program as a one-shot command line tool and checks the files it writes. These are a
 * mixdown from a JSON spec, a multichannel test tone, and an audio cut from a video that ffmpeg
 * makes, along with refusals of bad arguments, files and ranges. Inputs and outputs live in a
 * temporary folder for each test. WAV contents are read back and measured per channel and
 * frequency with the Support helpers.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using static StageMaster.Tests.Support;

namespace StageMaster.Tests;

public class OfflineJobTests
{
    private readonly string _dir = TempDir();

    [Fact]
    public void Mixdown_WritesTheSpecMixWithGainsFadesMapsAndMonoFold()
    {
        Sine(_dir, "mono.wav", 48000, 1.0, 0.5f, 440);
        // 44.1 kHz material is resampled to the 48 kHz mix; file L = 300 Hz, R = 500 Hz.
        Sine(_dir, "stereo.wav", 44100, 0.5, 0.4f, 300, 500);
        // Track 1 cuts mono.wav from 0.25 to 0.75 s with 0.1 s fades. Track 2 plays all 0.5 s of
        // stereo.wav at -6 dB after 0.2 s of silence, so the mix lasts max(0.5, 0.2 + 0.5) = 0.7
        // s.
        File.WriteAllText(Path.Combine(_dir, "spec.json"), """
            { "output": "mix.wav", "bitDepth": 16, "mix": { "masterGain": 0, "tracks": [
              { "segments": [ { "file": "mono.wav", "in": 0.25, "out": 0.75, "fadeIn": 0.1, "fadeOut": 0.1 } ] },
              { "gain": -6, "channelMap": [1, 0], "segments": [ { "file": "stereo.wav", "pre": 0.2 } ] } ] } }
            """);

        var (code, output, err) = Run(_dir, null, "--mixdown", "spec.json");

        Assert.True(code == 0, err);
        // Standard output holds a JSON summary of the mix.
        var result = JsonNode.Parse(output)!;
        Assert.Equal(2, (int)result["channels"]!);
        Assert.Equal(0.7, (double)result["duration"]!, 3);
        var (format, mix) = ReadWav(Path.Combine(_dir, "mix.wav"));
        Assert.Equal((48000, 2, 16), (format.SampleRate, format.Channels, format.BitsPerSample));
        // 0.7 s × 48000 frames × 2 channels = 67200 samples.
        Assert.Equal(0.7 * 48000 * 2, mix.Length);
        // The reported peak is the largest absolute sample in the written file.
        Assert.Equal(mix.Max(Math.Abs), (double)result["peak"]!, 3);
        // Mono material is folded onto both sides at -3 dB; its fades start from silence.
        Assert.Equal(0.5 * 0.7071, Level(mix, 2, 0, 440, 48000, 0.15, 0.35), 0.01);
        Assert.Equal(0.5 * 0.7071, Level(mix, 2, 1, 440, 48000, 0.15, 0.35), 0.01);
        Assert.True(Level(mix, 2, 0, 440, 48000, 0, 0.02) < 0.05);
        // Track 1 ends at 0.5 s, so the last 0.2 s has no 440 Hz.
        Assert.True(Level(mix, 2, 0, 440, 48000, 0.5, 0.7) < 0.01);
        // The channel map swaps the stereo file, -6 dB, after 0.2 s of pre silence.
        Assert.Equal(0.2, Level(mix, 2, 1, 300, 48000, 0.3, 0.6), 0.01);
        Assert.Equal(0.2, Level(mix, 2, 0, 500, 48000, 0.3, 0.6), 0.01);
        Assert.True(Level(mix, 2, 0, 300, 48000, 0.3, 0.6) < 0.01);
        // The 0.2 s of pre silence keeps 300 Hz off output index 1 before 0.18 s.
        Assert.True(Level(mix, 2, 1, 300, 48000, 0, 0.18) < 0.01);
    }

    [Fact]
    public void TestTone_GivesEachChannelItsOwnFrequency()
    {
        // Asks for 3 channels for 0.5 s; the format check below shows the rate is 48 kHz.
        var (code, output, err) = Run(_dir, null, "--test-tone", "3", "0.5", "tone.wav");

        Assert.True(code == 0, err);
        // Printed channel numbers are 1-based: ch2 carries (1 + 1) × 200 = 600 Hz.
        Assert.Contains("ch2 →  600Hz", output);
        var bytes = File.ReadAllBytes(Path.Combine(_dir, "tone.wav"));
        // The file is a 44-byte header plus 24000 frames × 3 channels × 2 bytes. A 44-byte header
        // means no extensible format block is written here, even for 3 channels.
        Assert.Equal(44 + 24000 * 3 * 2, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size field counts everything after its own 8 bytes.
        Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
        var (format, tone) = ReadWav(Path.Combine(_dir, "tone.wav"));
        Assert.Equal((48000, 3, 16), (format.SampleRate, format.Channels, format.BitsPerSample));
        for (var ch = 0; ch < 3; ch++)
            for (var other = 0; other < 3; other++)
                Assert.Equal(ch == other ? 0.7 : 0, Level(tone, 3, ch, (other + 1) * 200, 48000, 0.1, 0.4), 0.01);
    }

    [Fact]
    public void ExtractAudio_CutsTheRangeOfAMediaFilesAudio()
    {
        // 440 Hz for the first two seconds, 880 Hz after, so the cut's position can be seen.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x48:rate=25", "-f", "lavfi",
            "-i", "aevalsrc=exprs=0.5*sin(2*PI*if(lt(t\\,2)\\,440\\,880)*t)|0.25*sin(2*PI*440*t):s=48000",
            "-t", "4", "-c:v", "libx264", "-c:a", "aac", "-b:a", "192k", "clip.mp4");

        // Cutting 1.5 to 3 s keeps 0.5 s of 440 Hz and then 1 s of 880 Hz on the left; the right
        // keeps 440 Hz at 0.25 throughout.
        var (code, output, err) = Run(_dir, null, "--extract-audio", "clip.mp4", "1.5", "3", "out.wav");

        Assert.True(code == 0, err);
        // The only thing printed is the JSON duration of the cut.
        Assert.Equal("""{"duration":1.5}""", output.Trim());
        var (format, audio) = ReadWav(Path.Combine(_dir, "out.wav"));
        Assert.Equal((48000, 2, 16), (format.SampleRate, format.Channels, format.BitsPerSample));
        // 1.5 s × 48000 = 72000 frames, times 2 channels.
        Assert.Equal(72000 * 2, audio.Length);
        // The windows are measured away from the tone switch at output time 0.5 s.
        Assert.Equal(0.5, Level(audio, 2, 0, 440, 48000, 0.1, 0.4), 0.02);
        Assert.Equal(0.5, Level(audio, 2, 0, 880, 48000, 0.7, 1.4), 0.02);
        Assert.Equal(0.25, Level(audio, 2, 1, 440, 48000, 0.1, 1.4), 0.02);
        Assert.True(Level(audio, 2, 0, 880, 48000, 0.1, 0.4) < 0.02);
    }

    [Fact]
    public void ExtractAudio_RefusesBadFilesRangesAndArguments()
    {
        // A 1 s WAV, made directly by ffmpeg.
        Ffmpeg("-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000", "-t", "1", "short.wav");

        Assert.Contains("file not found", Refused("--extract-audio", "none.mp4", "0", "1", "o.wav"));
        // An in point equal to the out point is an invalid range.
        Assert.Contains("invalid range", Refused("--extract-audio", "short.wav", "0.5", "0.5", "o.wav"));
        // A range starting after the file's 1 s end is empty.
        Assert.Contains("empty range", Refused("--extract-audio", "short.wav", "2", "3", "o.wav"));
        Assert.Contains("usage", Refused("--extract-audio", "short.wav", "0", "1"));
        Assert.Contains("usage", Refused("--extract-audio", "short.wav", "0", "x", "o.wav"));
        // None of the refused runs leaves an output file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "o.wav")));
    }

    [Fact]
    public void Program_RefusesMissingAndBadArguments()
    {
        Assert.StartsWith("usage:", Refused());
        // A missing input file is reported as "file not found" in Japanese.
        Assert.Contains("ファイルが見つかりません", Refused("none.wav"));
        Assert.Contains("--test-tone", Refused("--test-tone", "two", "1", "t.wav"));
        // A channel count outside 1 to 20 is refused.
        Assert.Contains("1〜20", Refused("--test-tone", "21", "1", "t.wav"));
        Assert.Contains("usage", Refused("--mixdown"));
        // A spec whose mix has no tracks is refused.
        Assert.Contains("no tracks", Refused("--mixdown", Write("empty.json", """{"output":"o.wav","mix":{"tracks":[]}}""")));
    }

    /// <summary>
    /// Writes into the test folder and returns the bare name, the same form the other Run calls
    /// use.
    /// </summary>
    private string Write(string name, string text)
    {
        File.WriteAllText(Path.Combine(_dir, name), text);
        return name;
    }

    /// <summary>Runs the program, expects exit code 1, and returns what it printed on stderr.</summary>
    private string Refused(params string[] args)
    {
        var (code, _, err) = Run(_dir, null, args);
        Assert.Equal(1, code);
        return err;
    }

    private void Ffmpeg(params string[] args)
    {
        // Runs in the test folder so that relative output names land there.
        var info = new ProcessStartInfo("ffmpeg") { WorkingDirectory = _dir, RedirectStandardError = true };
        // -v error limits stderr to errors, and -y overwrites an existing output.
        foreach (var a in new[] { "-v", "error", "-y" }.Concat(args)) info.ArgumentList.Add(a);
        using var ffmpeg = Process.Start(info)!;
        // Stderr is read to the end before WaitForExit, so a full pipe cannot stall ffmpeg.
        var err = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        // On failure, ffmpeg's stderr becomes the assertion message.
        Assert.True(ffmpeg.ExitCode == 0, err);
    }
}
