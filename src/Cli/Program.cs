/*
 * Entry point of the command-line tool. The first argument picks a job: the playback server, the
 * input recorder, an offline render or a test tone; anything else is treated as a playback command
 * line. For playback, CommandLineParser turns the arguments into one TrackSpec per track, and Play
 * builds AudioTracks from them on a session fed to the default output's mixer. Play then blocks
 * until the session reports end of file. Main catches only CommandLineException and
 * EngineException, printing their message and returning 1; other exceptions propagate.
 */
using System.Globalization;
using StageMaster.Audio;
using StageMaster.Diagnostics;
using StageMaster.Output;
using StageMaster.Server;

namespace StageMaster.Cli;

/// <summary>
/// エントリポイント。先頭の引数でジョブを選ぶ（無ければファイル再生）。
/// </summary>
public static class Program
{
    private const string Usage =
        "usage: StageMaster <file> [flags…] [--track <file> [flags…]]… | --server | --input | --mixdown <spec.json>"
        + " | --extract-audio <video> <from> <to> <out.wav> | --test-tone <channels> <seconds> <out.wav>";

    public static int Main(string[] args)
    {
        // With no arguments, the usage text is printed and the exit code is 1.
        if (args.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        try
        {
            // For playback, args[0] is the first file path itself, and the whole array goes to the
            // parser.
            return args[0] switch
            {
                "--server" => new PlaybackServer().Run(),
                "--input" => new InputRecorder().Run(),
                "--mixdown" => OfflineCommands.Mixdown(args),
                "--extract-audio" => OfflineCommands.ExtractAudio(args),
                "--test-tone" => TestTone(args),
                _ => Play(CommandLineParser.Parse(args)),
            };
        }
        catch (Exception e) when (e is CommandLineException or EngineException)
        {
            // The message is printed as is; exceptions of any other type are not caught here.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>既定の出力デバイスで全トラックを再生し、最長のトラックが終わるまで待つ。</summary>
    private static int Play(IReadOnlyList<TrackSpec> specs)
    {
        // Yields the output device and its mixer; the mixer's format is what every track is
        // prepared for.
        var (output, mixer) = AudioOutputFactory.OpenWithMixer(null!);
        // Disposing the output happens only after the wait below returns, once playback has ended.
        using (output)
        {
            var session = new PlaybackSession("cli");
            var reader = new NAudioFileReader();
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                // Track ids start at 1, and the single --fade mode is applied to both the fade-in
                // and the fade-out.
                var track = new AudioTrack(i + 1)
                {
                    GainDb = spec.GainDb,
                    FadeInMode = spec.Fade,
                    FadeOutMode = spec.Fade,
                    ChannelMap = spec.ChannelMap,
                };
                // Each track is prepared with its segments, the mixer's format and the shared
                // NAudio reader before it joins the session.
                track.Prepare(spec.Segments, mixer.Format, reader);
                session.Add(track);
            }

            using var ended = new ManualResetEventSlim();
            // The end callback is wired before the session is added and started, so an end reached
            // right after starting still sets the event.
            session.EndOfFile = ended.Set;
            mixer.Add(session);
            output.Start();
            session.Play();
            // Blocks with no timeout until the session reports end of file.
            ended.Wait();
        }

        return 0;
    }

    private static int TestTone(string[] args)
    {
        // Expects a channel count, a length in seconds and an output path after the flag.
        if (args.Length < 4
            || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var channels)
            || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            Console.Error.WriteLine("usage: --test-tone <channels> <seconds> <out.wav>");
            return 1;
        }

        // Only range errors from the generator are handled here; other failures go to Main's
        // filter.
        try
        {
            TestToneGenerator.Generate(channels, seconds, args[3]);
        }
        catch (ArgumentOutOfRangeException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        // The description lines are printed only after the file was generated without error.
        foreach (var line in TestToneGenerator.DescribeGeneration(channels, seconds, args[3]))
            Console.WriteLine(line);
        return 0;
    }
}

/// <summary>
/// CLI の引数パース。純ロジックをテスト可能にするため static ヘルパーをここに置く。
/// </summary>
public static class CommandLineParser
{
    /// <summary>
    /// 引数列を TrackSpec 列にパースする。
    /// 先頭要素がファイルパス、以降はフラグ群。--track で次の曲に区切る（fade 値は linear / slowIn /
    /// slowOut）。
    /// </summary>
    public static IReadOnlyList<TrackSpec> Parse(IReadOnlyList<string> args)
    {
        // A queue lets each flag handler take its own value as it goes.
        var queue = new Queue<string>(args);
        var specs = new List<TrackSpec>();
        // The first argument must be an existing file; TakeFile throws otherwise.
        var current = new SpecBuilder(TakeFile(queue, "音声ファイルを指定してください"));
        while (queue.Count > 0)
        {
            var token = queue.Dequeue();
            switch (token)
            {
                // --track closes the current spec; later flags apply to the new track.
                case "--track":
                    specs.Add(current.Build());
                    current = new SpecBuilder(TakeFile(queue, "--track の後にファイルを指定してください"));
                    break;
                // --append adds a segment, and later segment flags such as --in edit this newest
                // segment.
                case "--append":
                    current.AddSegment(TakeFile(queue, "--append の後にファイルを指定してください"));
                    break;
                // Per-segment flags replace the last segment with a modified copy of the record.
                case "--in": current.EditCurrent(s => s with { InTime = NextDouble(queue, token) }); break;
                case "--out": current.EditCurrent(s => s with { OutTime = NextDouble(queue, token) }); break;
                case "--in-gain": current.EditCurrent(s => s with { InGainDb = NextFloat(queue, token) }); break;
                case "--out-gain": current.EditCurrent(s => s with { OutGainDb = NextFloat(queue, token) }); break;
                case "--fade-in": current.EditCurrent(s => s with { FadeInTime = NextDouble(queue, token) }); break;
                case "--fade-out": current.EditCurrent(s => s with { FadeOutTime = NextDouble(queue, token) }); break;
                case "--pre": current.EditCurrent(s => s with { PreTime = NextDouble(queue, token) }); break;
                case "--post": current.EditCurrent(s => s with { PostTime = NextDouble(queue, token) }); break;
                // Gain and fade are per track, not per segment.
                case "--gain":
                    current.GainDb = NextFloat(queue, token);
                    break;
                case "--fade":
                    current.Fade = NextFadeMode(queue);
                    break;
                default:
                    // Bare integers form the channel map, and consecutive ones are taken greedily.
                    // For example, "a.wav 3 4 --gain -6" maps to [3, 4], because -6 is consumed as
                    // the gain value. A later group of integers appends to the same map.
                    if (TryParseInt(token, out var indexed))
                    {
                        current.AddChannelMapEntry(indexed);
                        while (queue.Count > 0 && TryParseInt(queue.Peek(), out var more))
                        {
                            queue.Dequeue();
                            current.AddChannelMapEntry(more);
                        }

                        break;
                    }

                    // Unknown tokens are only logged and skipped, not reported as errors.
                    Log.D($"[Parse] 不明な引数を無視しました: {token}");
                    break;
            }
        }

        // The last builder is always added, so the result has at least one spec.
        specs.Add(current.Build());
        return specs;
    }

    /// <summary>先頭要素（ファイルパス）を取る。無ければ CommandLineException。</summary>
    private static string TakeFile(Queue<string> queue, string missingMessage)
    {
        // A next token starting with '-' counts as a flag, so a path beginning with '-' cannot be
        // given here.
        if (queue.Count == 0 || queue.Peek().StartsWith('-'))
        {
            throw new CommandLineException("Error: " + missingMessage);
        }

        var path = queue.Dequeue();
        if (!File.Exists(path))
        {
            throw new CommandLineException("Error: ファイルが見つかりません → " + path);
        }

        return path;
    }

    private static double NextDouble(Queue<string> queue, string flag)
    {
        // The value is dequeued only after it parses; a missing or bad value throws.
        if (queue.Count == 0 || !double.TryParse(queue.Peek(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            throw new CommandLineException("Error: " + flag + " の後に秒数を指定してください");
        }

        queue.Dequeue();
        return v;
    }

    private static float NextFloat(Queue<string> queue, string flag)
    {
        if (queue.Count == 0 || !float.TryParse(queue.Peek(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            throw new CommandLineException("Error: " + flag + " の後に dB 値を指定してください");
        }

        queue.Dequeue();
        return v;
    }

    private static FadeMode NextFadeMode(Queue<string> queue)
    {
        // A missing value becomes an empty string and fails the check below.
        var value = queue.Count > 0 ? queue.Peek() : "";
        // Only these three exact, case-sensitive spellings are accepted before FadeModeParser is
        // called.
        if (value is not ("linear" or "slowIn" or "slowOut"))
        {
            throw new CommandLineException("Error: --fade の値は linear / slowIn / slowOut のいずれかです");
        }

        queue.Dequeue();
        return FadeModeParser.Parse(value);
    }

    private static bool TryParseInt(string token, out int value)
        => int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>可変個数のセグメント／ch マップを積むビルダー（--track で TrackSpec に切り出す）。</summary>
    private sealed class SpecBuilder
    {
        /// <summary>
        /// The constructor always puts one segment here, so EditCurrent's [^1] has an element to
        /// edit.
        /// </summary>
        private readonly List<FileSegment> _segments;
        /// <summary>
        /// Stays null until the first integer; Build then passes null for "no channel map".
        /// </summary>
        private List<int>? _channelMap;

        public SpecBuilder(string firstFile) => _segments = [new FileSegment { FilePath = firstFile }];

        /// <summary>
        /// Gain defaults to 0 dB, and Fade to the enum's default value.
        /// </summary>
        public float GainDb { get; set; }
        public FadeMode Fade { get; set; }

        public void AddSegment(string path) => _segments.Add(new FileSegment { FilePath = path });

        /// <summary>フラグ対象（最後に追加された）セグメントを書き換える。</summary>
        public void EditCurrent(Func<FileSegment, FileSegment> edit) =>
            _segments[^1] = edit(_segments[^1]);

        public void AddChannelMapEntry(int hwChannel) => (_channelMap ??= []).Add(hwChannel);

        /// <summary>
        /// The channel map is copied to an array; the segment list is handed over as is.
        /// </summary>
        public TrackSpec Build() => new(GainDb, Fade, _channelMap?.ToArray(), _segments);
    }
}

/// <summary>引数列 1 曲分の再生仕様。</summary>
public sealed record TrackSpec(float GainDb, FadeMode Fade, int[]? ChannelMap, IReadOnlyList<FileSegment> Segments);

/// <summary>CLI の引数エラー。メッセージをそのまま表示してプロセスを終了する。</summary>
public sealed class CommandLineException : Exception
{
    /// <summary>
    /// The message is shown to the user unchanged by Main.
    /// </summary>
    public CommandLineException(string message) : base(message)
    {
    }
}
