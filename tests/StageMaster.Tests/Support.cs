/*
 * Test helpers that write sine WAVs with the program's WavWriter, read WAVs back as interleaved
 * floats, measure tone amplitudes and start the built StageMaster.dll as a child process.
 * NdjsonProcess keeps a child running: a background thread parses each stdout line into a JSON
 * object on a blocking queue, and stderr is collected for failure messages. Next and During take
 * from that queue and append everything they take to Seen. An event taken once is never returned
 * again, so tests must wait for events in the order they arrive.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using NAudio.Wave;
using StageMaster.Audio;

namespace StageMaster.Tests;

/// <summary>WAV files, tone levels and the built program as a child process.</summary>
internal static class Support
{
    public static string TempDir()
    {
        // The Guid in "N" format gives each call its own empty folder under the system temp path.
        var dir = Path.Combine(Path.GetTempPath(), "stagemaster-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 32-bit float WAV whose channel c is a sine of freqs[c] Hz (0 Hz is silence).</summary>
    public static string Sine(string dir, string name, int rate, double seconds, float amplitude, params double[] freqs)
    {
        // The frame count is truncated, so 48000 Hz for 0.6 s gives 28800 frames.
        var frames = (int)(rate * seconds);
        var channels = freqs.Length;
        var samples = new float[frames * channels];
        for (var f = 0; f < frames; f++)
            for (var c = 0; c < channels; c++)
                samples[f * channels + c] = amplitude * (float)Math.Sin(2 * Math.PI * freqs[c] * f / rate);
        var path = Path.Combine(dir, name);
        WavWriter.Write(path, samples, channels, frames, rate, 32);
        return path;
    }

    public static (WaveFormat Format, float[] Samples) ReadWav(string path)
    {
        using var reader = new WaveFileReader(path);
        // The sample provider turns any supported PCM or float format, such as the 24-bit
        // recordings, into interleaved floats.
        var provider = reader.ToSampleProvider();
        var all = new List<float>();
        var buffer = new float[reader.WaveFormat.Channels * 4096];
        int read;
        while ((read = provider.Read(buffer)) > 0) all.AddRange(buffer.AsSpan(0, read));
        return (reader.WaveFormat, [.. all]);
    }

    /// <summary>Amplitude of the freq Hz component of one channel between two times (seconds).</summary>
    public static double Level(float[] samples, int channels, int channel, double freq, int rate, double from, double to)
    {
        // Correlates the channel with a cosine and a sine at freq, like a single DFT bin. For a
        // sine of amplitude A, each sum reaches about A·N/2 over N frames, so 2·sqrt(i²+q²)/N
        // gives about A. A 0.5 tone therefore measures near 0.5.
        double i = 0, q = 0;
        var first = (int)(from * rate);
        // The end is clamped to the frame count, so a window past the end of the file stops at the
        // last frame.
        var last = Math.Min((int)(to * rate), samples.Length / channels);
        for (var f = first; f < last; f++)
        {
            var x = samples[f * channels + channel];
            i += x * Math.Cos(2 * Math.PI * freq * f / rate);
            q += x * Math.Sin(2 * Math.PI * freq * f / rate);
        }
        // Max(1, …) keeps an empty window from dividing by zero. Such a window returns 0.
        return 2 * Math.Sqrt(i * i + q * q) / Math.Max(1, last - first);
    }

    public static ProcessStartInfo Program(string workDir, IDictionary<string, string>? env, params string[] args)
    {
        // Uses the dotnet host named in DOTNET_HOST_PATH when it is set, and otherwise "dotnet"
        // from PATH.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The program DLL is loaded from the test output folder.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StageMaster.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // The given variables override inherited ones. A null env adds none.
        foreach (var (key, value) in env ?? new Dictionary<string, string>()) info.Environment[key] = value;
        return info;
    }

    /// <summary>Runs the program to its end: exit code, stdout and stderr.</summary>
    public static (int Code, string Out, string Err) Run(string workDir, IDictionary<string, string>? env, params string[] args)
    {
        using var process = Process.Start(Program(workDir, env, args))!;
        // stdin is closed first, so a program that reads input sees its end at once.
        process.StandardInput.Close();
        // stderr is drained asynchronously while stdout is read to its end, so a full stderr pipe
        // cannot stall the child.
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        return (process.ExitCode, output, err.Result);
    }
}

/// <summary>--server or --input as a child process: NDJSON commands in, events out.</summary>
internal sealed class NdjsonProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// The default BlockingCollection is a FIFO queue filled by the reader thread.
    /// </summary>
    private readonly BlockingCollection<JsonObject> _events = new();
    private readonly StringBuilder _stderr = new();

    public NdjsonProcess(string workDir, string mode, IDictionary<string, string>? env = null)
    {
        _process = Process.Start(Support.Program(workDir, env, mode))!;
        _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        new Thread(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null) _events.Add(JsonNode.Parse(line)!.AsObject());
            _events.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    /// <summary>Every event read so far, in order.</summary>
    public List<JsonObject> Seen { get; } = [];

    public void Send(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        // The flush makes the child see the commands now rather than when the buffer fills.
        _process.StandardInput.Flush();
    }

    /// <summary>Reads events until one named name (and matching) arrives.</summary>
    public JsonObject Next(string name, Func<JsonObject, bool>? match = null, int timeoutMs = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The remaining time is recomputed on each pass and floored at 0, because -1 would mean
        // wait forever. TryTake returns false on timeout or once the stream has completed.
        while (_events.TryTake(out var ev, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            Seen.Add(ev);
            // Events that do not match are dropped here and stay only in Seen.
            if ((string?)ev["event"] == name && (match == null || match(ev))) return ev;
        }
        // The failure message lists every event seen and all stderr so far.
        lock (_stderr) Assert.Fail($"no '{name}' event; saw:\n{string.Join("\n", Seen.Select(e => e.ToJsonString()))}\nstderr:\n{_stderr}");
        return null!;
    }

    /// <summary>The events that arrive within the given time.</summary>
    public List<JsonObject> During(int ms)
    {
        var found = new List<JsonObject>();
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        // Waits out the whole window unless stdout ends first.
        while (_events.TryTake(out var ev, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            Seen.Add(ev);
            found.Add(ev);
        }
        return found;
    }

    /// <summary>Closes stdin and waits for the exit code.</summary>
    public int Close()
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(15_000), "the program did not end");
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Kills the child if a test ended without closing it.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
