/*
 * Turns an export spec into pages of placed clips, telops and extra audio, then renders video
 * frames and 48 kHz stereo audio from them. PageSpecs gives one shape to single-page and
 * multi-page specs. PrepareAddedAudio writes each page's extra audio to a temporary float WAV and
 * records its path, offset and gain on the Page. PageRenderer draws each page's frames through
 * ClipFrames, which maps page time onto the clip's source segments. TrackAudio later reopens that
 * WAV and mixes it with the clips' original audio, so it relies on PrepareAddedAudio having filled
 * in the page first.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using SharpGen.Runtime;
using StageMaster.Audio;

namespace StageMaster.Export;

/// <summary>
/// 編集状態（頁・クリップ・字幕・音声）から動画を書き出す。
/// </summary>
internal static class TrackExporter
{
    private const int MaxWidth = 4096;
    private const int MaxHeight = 2304;
    /// <summary>静止画トラックは10秒を既定長にする。</summary>
    private const double DefaultStillSeconds = 10;

    /// <summary>
    /// When Pages is null or empty, the top-level clips, mix, telops and background are wrapped as
    /// one page, so callers always iterate pages.
    /// </summary>
    private static ExportPageSpec[] PageSpecs(ExportVideoSpec spec) =>
        spec.Pages is { Length: > 0 } a ? a : [new() { Clips = spec.Clips, Mix = spec.Mix, Telops = spec.Telops, Background = spec.Background }];

    /// <summary>
    /// Gathers clip files from every page, treating a null clip list as empty and dropping empty
    /// file names; duplicates are kept.
    /// </summary>
    public static string[] SourceFiles(ExportVideoSpec spec) =>
        PageSpecs(spec).SelectMany(p => p.Clips ?? []).Select(c => c.File).Where(f => f.Length > 0).ToArray();

    private static VideoSource OpenVideo(string file)
    {
        try
        {
            return new(file);
        }
        catch (SharpGenException e)
        {
            // Only SharpGenException from opening the decoder is turned into an ExportException
            // naming the file; other exceptions pass through unchanged.
            throw new ExportException($"動画を読み込めません: {file}（{e.Message}）");
        }
    }

    /// <summary>セグメント指定の有効区間。ミュート指定の区間は無音になる。指定がなければ全体。</summary>
    private static (double From, double To, bool Mute)[] Ranges(ExportClipSpec clip, double duration)
    {
        // In defaults to 0 and is raised to at least 0, and Out defaults to the duration and is
        // capped at it; empty or reversed spans are dropped. With duration 12, In -1 and Out 20
        // give (0, 12), while In 5 and Out 3 is removed.
        var ranges = (clip.Segments ?? [])
            .Select(s => (From: Math.Max(0, s.In ?? 0), To: Math.Min(s.Out ?? duration, duration), Mute: s.Mute == true))
            .Where(r => r.To > r.From).ToArray();
        return ranges.Length > 0 ? ranges : [(0, duration, false)];
    }

    /// <summary>
    /// 追加音を頁ごとに1本の一時WAVに固め、temporaries に登録する。
    /// ミキサー指定があればそのミックスを、なければマスター音声をオフセットと音量つきで使う。
    /// </summary>
    private static void PrepareAddedAudio(Page page, Cli.MixSpec? mix, ExportMasterSpec master, List<string> temporaries)
    {
        float[]? samples = null;
        if (mix is { Tracks.Length: > 0 })
        {
            // On the mixer path AddedAt stays 0 and AddedGain stays 1; only the first Frames × 2
            // interleaved floats of the result are kept.
            var mixed = Cli.OfflineCommands.MixTracks(mix, true, new NAudioFileReader(), ProbeChannels);
            if (mixed.Frames > 0) samples = mixed.Samples.AsSpan(0, mixed.Frames * 2).ToArray();
        }
        else if (master is not null)
        {
            if (!File.Exists(master.File)) throw new ExportException("マスター音声が見つかりません: " + master.File);
            var data = new NAudioFileReader().Read(master.File, 48000);
            samples = OriginalAudio.ToStereo(data.Samples, data.ChannelCount);
            // The offset in seconds becomes 48 kHz sample frames, and negative offsets are clamped
            // to 0: 1.5 s gives 72000.
            page.AddedAt = (long)Math.Round(Math.Max(0, master.Offset ?? 0) * 48000);
            // Gain in dB becomes linear amplitude: -6 dB gives about 0.501, and 0 gives 1.
            page.AddedGain = MathF.Pow(10, (master.Gain ?? 0) / 20);
        }
        // With neither mixer tracks nor a master, Added stays null and the page has no extra
        // audio.
        if (samples is null) return;
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"stagemaster-mix-{Guid.NewGuid():N}.wav");
        // The path is registered before writing, so the caller can still delete the file if
        // writing throws.
        temporaries.Add(path);
        // 32-bit float stereo makes every frame 8 bytes, which TrackAudio.ReadPage depends on when
        // it turns lengths and positions into frames.
        using (var wave = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
            wave.WriteSamples(samples, 0, samples.Length);
        page.Added = path;
        // A page with no clips lasts until its extra audio ends: AddedAt 48000 plus 96000 floats
        // (48000 frames) gives 2.0 s.
        if (page.Clips.Count == 0) page.Duration = (page.AddedAt + samples.Length / 2) / 48000.0;
    }

    private static int ProbeChannels(string path)
    {
        using var reader = new AudioFileReader(path);
        return reader.WaveFormat.Channels;
    }

    /// <summary>セグメントを結合した配置済みの素材。</summary>
    private sealed class Clip
    {
        public required string File { get; init; }
        public required bool Still { get; init; }
        /// <summary>
        /// Start and End are seconds on the page timeline. Ranges are source-file seconds that play
        /// back to back starting at Start.
        /// </summary>
        public required double Start { get; init; }
        public required double End { get; init; }
        public required PictureRect Rect { get; init; }
        public int Rotation { get; init; }
        public (double X, double Y) Matrix { get; init; }
        public bool FullRange { get; init; }
        public (double From, double To, bool Mute)[] Ranges { get; init; } = [];
    }

    /// <summary>動画の頁。背景・クリップ・字幕・追加音を持つ。</summary>
    private sealed class Page
    {
        public List<Clip> Clips { get; } = [];
        public (byte Red, byte Green, byte Blue) Background { get; init; }
        public ExportTelopTrack[] Telops { get; init; } = [];
        public double Duration { get; set; }
        public string? Added { get; set; }
        public long AddedAt { get; set; }
        public float AddedGain { get; set; } = 1;
        public bool HasOriginalAudio { get; set; }
        /// <summary>出力動画のフレーム単位での開始位置と長さ。</summary>
        public long FirstFrame { get; set; }
        public long FrameCount { get; set; }
    }

    /// <summary>1クリップのセグメント連結を、出力フレームの時刻で引ける形にする。</summary>
    private sealed class ClipFrames : IDisposable
    {
        private readonly Clip _clip;
        private readonly VideoSource _source;
        /// <summary>
        /// The index of the segment the decoder is currently positioned in; -1 forces a seek on the
        /// first FrameAt call.
        /// </summary>
        private int _range = -1;
        /// <summary>
        /// _current is the frame being shown and _next is the read-ahead frame; times are in 100 ns
        /// units (10,000,000 per second).
        /// </summary>
        private (long Time, Nv12Frame Frame)? _current, _next;

        public ClipFrames(Clip clip)
        {
            _clip = clip;
            _source = new(_clip.File);
        }

        public Nv12Frame? FrameAt(double offset)
        {
            var ranges = _clip.Ranges;
            int index = 0;
            double remaining = Math.Max(0, offset);
            // Subtracts whole segment lengths until the offset lies inside one. The 0.5 ms
            // tolerance pushes an offset on a boundary into the next segment, and the last segment
            // takes any overflow. With ranges (2,5) and (10,12), offset 3.2 leaves 0.2 in index 1,
            // so the source time is 10.2.
            while (index < ranges.Length - 1 && remaining >= ranges[index].To - ranges[index].From - 0.0005)
            {
                remaining -= ranges[index].To - ranges[index].From;
                index++;
            }
            // Seeking happens only when the segment changes; within a segment, frames are read
            // forward in order.
            if (index != _range) Open(index);
            long wanted = (long)Math.Round((ranges[index].From + remaining + 0.002) * 10_000_000);
            // Steps forward while the next frame is not later than the wanted time, or when
            // nothing is current yet; each frame that is replaced goes back to the source through
            // Recycle.
            while (_next is { } next && (next.Time <= wanted || _current is null))
            {
                if (_current is { } old) _source.Recycle(old.Frame);
                _current = next;
                _next = _source.Next();
            }
            return _current?.Frame;
        }

        private void Open(int index)
        {
            _range = index;
            // Both held frames are returned before the seek because they belong to the old
            // position.
            if (_current is { } current) _source.Recycle(current.Frame);
            if (_next is { } next) _source.Recycle(next.Frame);
            _current = null;
            long start = (long)Math.Round(_clip.Ranges[index].From * 10_000_000);
            _source.Seek(start);
            _next = _source.Next();
            // Reads forward so that _current is the last frame stamped no more than 2 ms after the
            // segment start and _next is the first frame after that.
            while (_next is { } forward && forward.Time <= start + 20_000)
            {
                if (_current is { } old) _source.Recycle(old.Frame);
                _current = forward;
                _next = _source.Next();
            }
        }

        public void Dispose() => _source.Dispose();
    }

    /// <summary>1頁ぶんの背景・クリップ・字幕を出力フレームへ描く。</summary>
    private sealed class PageRenderer : IDisposable
    {
        private readonly Page _page;
        private readonly int _width, _height;
        private readonly Nv12Frame _background;
        /// <summary>
        /// One burner per telop-area size, built on first use and reused on later frames.
        /// </summary>
        private readonly Dictionary<(int, int), TelopBurner> _burners = [];
        private PictureRect _telopRect;
        private int _active = -1;
        private ClipFrames? _frames;
        private PictureScaler? _scaler;
        private Nv12Frame? _still;

        public PageRenderer(Page page, int width, int height)
        {
            _page = page;
            _width = width;
            _height = height;
            _background = Plain(_page, _width, _height);
            _telopRect = new(0, 0, width, height);
        }

        private static Nv12Frame Plain(Page page, int width, int height)
        {
            // NV12 needs a full-size luma plane plus half as much again for chroma: 1920×1080
            // gives 3,110,400 bytes.
            var frame = new Nv12Frame(new byte[width * height * 3 / 2], width, height);
            FrameCompositor.Fill(frame, page.Background);
            return frame;
        }

        /// <summary><paramref name="target"/>へこの時刻の頁を描く。</summary>
        public void Render(double time, Nv12Frame target)
        {
            // The 0.5 ms bias makes a time that lands on a clip boundary select the clip that
            // starts there; overlapping clips resolve to the first one in the list.
            double seconds = time + 0.0005;
            var index = _page.Clips.FindIndex(c => seconds >= c.Start && seconds < c.End);
            // Enter runs only when the clip changes, so decoder state carries over between
            // consecutive frames.
            if (index != _active) Enter(index);
            // Overwrites the whole target with the composed still or the plain background before
            // the clip frame is drawn on top.
            Buffer.BlockCopy((_still ?? _background).Data, 0, target.Data, 0, target.Data.Length);
            if (_frames is not null && _frames.FrameAt(Math.Max(0, time - _page.Clips[_active].Start)) is { } frame) _scaler!.Draw(frame, target);
            if (_page.Telops.Length == 0) return;
            // The telop area follows the current clip's rect. Outside any clip it keeps the rect
            // of the last clip, or the full frame if no clip has played yet.
            var key = (_telopRect.Width, _telopRect.Height);
            if (!_burners.TryGetValue(key, out var burner)) _burners[key] = burner = new(_page.Telops, _telopRect.Width, _telopRect.Height, 0, 0.2126, 0.0722);
            burner.Apply(target, time, _telopRect.X, _telopRect.Y);
        }

        private void Enter(int index)
        {
            _frames?.Dispose();
            _frames = null;
            _scaler = null;
            _still = null;
            _active = index;
            if (index < 0) return;
            var clip = _page.Clips[index];
            _telopRect = clip.Rect;
            if (clip.Still)
            {
                // A still is composed into its own frame once when the clip is entered and then
                // copied on every frame.
                _still = Plain(_page, _width, _height);
                FrameCompositor.DrawStill(_still, clip.Rect, clip.File, _page.Background);
            }
            else
            {
                _frames = new(clip);
                _scaler = new(clip.Rect, clip.Rotation, clip.Matrix.X, clip.Matrix.Y, clip.FullRange);
            }
        }

        public void Dispose() => _frames?.Dispose();
    }

    /// <summary>頁ごとに元音声のセグメントと追加音を足しこみ、48kHz ステレオで返す。</summary>
    private sealed class TrackAudio : IDisposable
    {
        /// <summary>
        /// FirstFrame and Frames are per-page counts of 48 kHz sample frames.
        /// </summary>
        private readonly List<(Page Page, long FirstFrame, long Frames)> _pages;
        private readonly ExportOriginalAudioSpec? _originalSpec;
        private readonly float _originalGain;
        private readonly Dictionary<string, OriginalAudio?> _originals = [];
        private List<Part> _parts = [];
        private WaveFileReader? _added;
        /// <summary>
        /// _index is the open page, and _position counts frames already produced across calls.
        /// </summary>
        private int _index = -1;
        private long _position;
        private float[] _scratch = [];
        private byte[] _bytes = [];

        public TrackAudio(List<(Page, long, long)> pages, ExportOriginalAudioSpec? originalSpec)
        {
            _pages = pages;
            _originalSpec = originalSpec;
            _originalGain = MathF.Pow(10, (originalSpec?.Gain ?? 0) / 20);
        }

        public void Read(Span<float> target)
        {
            // Clearing first leaves uncovered gaps silent and lets every source be added on top.
            target.Clear();
            int frames = target.Length / 2;
            int filled = 0;
            while (filled < frames)
            {
                while (_index < 0 || (_index < _pages.Count && _position >= _pages[_index].Frames)) Open(_index + 1);
                // After the last page, the rest of the buffer stays silent.
                if (_index >= _pages.Count) break;
                int count = (int)Math.Min(frames - filled, _pages[_index].Frames - _position);
                ReadPage(target.Slice(filled * 2, count * 2), _position - _pages[_index].FirstFrame, _pages[_index].Page);
                _position += count;
                filled += count;
            }
        }

        private void Open(int index)
        {
            // Converts seconds to 48 kHz sample frames.
            static long Samples(double seconds) => (long)Math.Round(seconds * 48_000);
            Close();
            _index = index;
            if (index >= _pages.Count) return;
            var page = _pages[index].Page;
            if (page.Added is not null) _added = new WaveFileReader(page.Added);
            // A muted original spec skips only the clip audio; the page's extra audio still plays.
            if (_originalSpec?.Mute == true) return;
            foreach (var clip in page.Clips.Where(c => !c.Still))
            {
                // t walks the page timeline as segments are laid end to end, and muted segments
                // still move it forward. For Start 4, End 9 and ranges (0,3), muted (10,14),
                // (20,25), only page frames 4–7 s from source 0 are used, because the third
                // segment begins after End.
                double t = clip.Start;
                foreach (var (from, to, mute) in clip.Ranges)
                {
                    double span = to - from;
                    double end = Math.Min(t + span, clip.End);
                    if (!mute && end > t)
                        _parts.Add(new(Samples(t), Samples(end), Samples(from), clip.File));
                    t += span;
                }
            }
        }

        private void ReadPage(Span<float> target, long from, Page page)
        {
            long to = from + target.Length / 2;
            foreach (var part in _parts)
            {
                var (start, end) = (Math.Max(from, part.Start), Math.Min(to, part.End));
                if (end <= start) continue;
                // Readers are cached per file until the page closes; a null from
                // OriginalAudio.Open is cached too, so that file is skipped without retrying.
                if (!_originals.TryGetValue(part.File, out var reader)) _originals[part.File] = reader = OriginalAudio.Open(part.File);
                if (reader is null) continue;
                int count = (int)(end - start) * 2;
                if (_scratch.Length < count) _scratch = new float[count];
                var scratch = _scratch.AsSpan(0, count);
                scratch.Clear();
                // Reads from the part's source frame plus how far the overlap starts into the
                // part.
                reader.Read(part.From + (start - part.Start), scratch);
                int offset = (int)(start - from) * 2;
                for (int i = 0; i < count; i++) target[offset + i] += scratch[i] * _originalGain;
            }
            if (_added is null) return;
            // Converts the byte length to frames at 8 bytes each; AddedAt and this length set the
            // audible window.
            long length = _added.Length / 8;
            long addedStart = Math.Max(from, page.AddedAt);
            long addedEnd = Math.Min(to, page.AddedAt + length);
            if (addedEnd <= addedStart) return;
            int byteCount = (int)(addedEnd - addedStart) * 8;
            if (_bytes.Length < byteCount) _bytes = new byte[byteCount];
            // With AddedAt 48000 and a request for frames 47000–49000, reading starts at byte 0
            // and writes from float 2000 of the target.
            _added.Position = (addedStart - page.AddedAt) * 8;
            _added.ReadExactly(_bytes, 0, byteCount);
            var added = MemoryMarshal.Cast<byte, float>(_bytes.AsSpan(0, byteCount));
            int destination = (int)(addedStart - from) * 2;
            for (int i = 0; i < added.Length; i++) target[destination + i] += added[i] * page.AddedGain;
        }

        private void Close()
        {
            foreach (var reader in _originals.Values) reader?.Dispose();
            _originals.Clear();
            // Parts belong to one page only; Open rebuilds them for the next page.
            _parts = [];
            _added?.Dispose();
            _added = null;
        }

        public void Dispose() => Close();

        /// <summary>
        /// Start and End are page frames, and From is the matching source frame.
        /// </summary>
        private sealed record Part(long Start, long End, long From, string File);
    }
}

public sealed class ExportException(string message) : Exception(message);
