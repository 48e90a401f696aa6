/*
 * Reads one JSON command per line from standard input, opens one ASIO or WASAPI capture device at
 * a time, and emits level data and optional per-channel WAV recordings. Each capture callback
 * passes interleaved float frames to OnData. Under _lock, OnData folds them into per-channel
 * min/max columns and a running peak, and while recording it packs each channel into 24-bit bytes.
 * Those bytes are queued for a single writer thread. A 40ms timer drains the pending columns and
 * peaks into "input-cols" events, and StopRec queues a finish job behind earlier writes and waits
 * for it before reporting file lengths.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using StageMaster.Diagnostics;

namespace StageMaster.Server;

/// <summary>
/// 箱入力のライブタブ。入力部と録音部。
///
/// 入力は ASIO ドライバか、WASAPI 共有モード <see cref="WasapiCapture"/>（イベント駆動、レイテンシ
/// 50ms）。WASAPI はデバイスの<b>ミックスフォーマット</b>を開くので、浮動小数表現
/// （<c>WAVE_FORMAT_IEEE_FLOAT</c> / WAVEFORMATEXTENSIBLE で宣言したサブタイプ込み）は数値を取り、
/// それ以外は整数 PCM として 16/32bit を換算する。
///
/// スレッド設計は二層: コールバック（入力 / タイマー）はロックを短く押さえて
/// 画面用の要素（区間の min/max + チャンネルのピーク）を溜め、実際のファイル書き込みは専用
/// スレッドへ渡す。停止時は完了通知で全部書き終わってから閉じる。
/// </summary>
public sealed class InputRecorder
{
    /// <summary>
    /// Upper bound on tracked and recorded channels; a device with more inputs contributes only its
    /// first eight.
    /// </summary>
    private const int MaxChannels = 8;

    // 共有ミュータブル状態はすべて同じロック下で見る（ロックも短く、コールバックを止めない）。
    private readonly Lock _lock = new();
    private readonly EventEmitter _events = new();
    /// <summary>
    /// A single consumer thread runs queued jobs in the order they were added, so audio chunks
    /// reach each file in capture order and a finish job runs after every chunk queued before it.
    /// </summary>
    private readonly Thread _writer;
    /// <summary>
    /// OnData adds one job per callback while recording, and StopRec adds the finish job.
    /// </summary>
    private readonly BlockingCollection<Action> _writeQueue = new();

    /// <summary>
    /// These defaults hold only until Open replaces them with the device's actual rate and a 20ms
    /// column length.
    /// </summary>
    private int _rate = 48000;
    private int _colFrames = 960;   // 20ms 分の列ごと
    private ICapture? _capture;
    private int _n;                 // 録音チャンネル数（0 = 未オープン）
    /// <summary>
    /// Per-channel accumulators for the column in progress. They start at 0 and are reset to 0, so
    /// a column's min is never above 0 and its max never below 0.
    /// </summary>
    private float[] _curMin = [], _curMax = [], _peakAcc = [];
    private int[] _curN = [];
    /// <summary>
    /// Completed columns waiting for EmitCols; at 48kHz, roughly two 960-frame columns build up per
    /// 40ms emit.
    /// </summary>
    private List<float>[] _pendMin = [], _pendMax = [];
    private bool _recording;
    /// <summary>
    /// Replaced as a whole list rather than mutated, so a queued write job keeps the list it
    /// captured.
    /// </summary>
    private List<WavSink> _sinks = [];

    public InputRecorder()
    {
        // The thread blocks on the queue and runs each job in turn; as a background thread it does
        // not keep the process alive.
        _writer = new Thread(() =>
        {
            foreach (var job in _writeQueue.GetConsumingEnumerable()) job();
        })
        { IsBackground = true, Name = "input-rec-io" };
        _writer.Start();
    }

    /// <summary>メインループ。戻れば EOF / quit。</summary>
    public int Run()
    {
        // Announced before any input is read, so the controlling process knows commands will be
        // accepted.
        _events.Emit(EventEmitter.Event("ready"));

        // 画面用の区間ごとの列を 40ms ごとにまとめて送る（音声コールバックはロックを短く押さえ、emit しない）。
        using var _ = new Timer(_ => EmitCols(), null, 40, 40);

        string? line;
        // End of input ends the loop just as "quit" does.
        while ((line = Console.In.ReadLine()) is not null)
        {
            var t = line.Trim();
            if (t.Length == 0) continue;
            // Handle returns false only for "quit". Malformed JSON and failing commands become
            // error events, and the loop carries on.
            try { if (!Handle(t)) break; }
            catch (Exception e) { _events.EmitError(e.Message); }
        }
        // Stops any recording, so its WAV headers are finalized, and releases the device before
        // returning.
        CloseDevice();
        return 0;
    }

    private bool Handle(string line)
    {
        // Parse throws on malformed JSON, and AsObject throws when the line is not an object; Run
        // reports both.
        var m = JsonNode.Parse(line)?.AsObject();
        var command = m?["command"]?.GetValue<string>();
        switch (command)
        {
            case "list-inputs":
                ListInputs();
                break;
            case "open":
                // A missing id becomes "", which Open treats as the default capture endpoint. A
                // missing rate becomes 0, meaning no preference.
                Open(m!["id"]?.ToString() ?? "", m["rate"]?.GetValue<double>() ?? 0);
                break;
            case "start-rec":
                // Channel numbers are 1-based; a missing array becomes an empty list, which
                // StartRec rejects.
                StartRec(m!["folder"]?.GetValue<string>(),
                    m["channels"]?.AsArray().Select(v => v!.GetValue<int>()).ToList() ?? [],
                    m["name"]?.GetValue<string>());
                break;
            case "stop-rec":
                StopRec();
                break;
            case "close":
                CloseDevice();
                break;
            case "quit":
                return false;
            default:
                // Also reached when the "command" key is absent, with command null.
                _events.EmitError("unknown command: " + command);
                break;
        }
        return true;
    }

    // ── デバイス ───────────────────────────────────────────────
    //
    // ASIO と WASAPI を一覧に並べる（ID prefix で見分ける）。ASIO はドライバ単位に短く開いて
    // 入力 ch 数を聞き、閉じる。列挙はベストエフォート（壊れたドライバは黙って外す）。

    private static List<InDevice> EnumerateInputs()
    {
        // ASIO entries come first, with rate 0 because it is not queried. WASAPI entries follow,
        // sorted by friendly name.
        var list = new List<InDevice>();

        string[] driverNames;
        try { driverNames = AsioOut.GetDriverNames(); }
        catch (Exception e) { Log.D($"[Input] ASIO ドライバを列挙できません: {e.Message}"); driverNames = []; }
        foreach (var d in driverNames)
        {
            try
            {
                // Each driver is opened only to read its input count and is disposed straight
                // away.
                using var asio = new AsioOut(d);
                var n = asio.DriverInputChannelCount;
                // Drivers reporting no inputs are left out of the list.
                if (n > 0) list.Add(new InDevice($"asio:{d}", $"{d} (ASIO, {n}ch)", n, 0, false));
            }
            catch (Exception e) { Log.D($"[Input] ASIO '{d}' を開けません: {e.Message}"); }
        }

        try
        {
            using var en = new MMDeviceEnumerator();
            // The default endpoint's ID is used only to set IsDefault on the matching entry.
            var defaultId = en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
                ? en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).ID : null;
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                         .OrderBy(x => x.FriendlyName, StringComparer.Ordinal))
            {
                // Only the ID is kept, so each endpoint is released once it has been listed.
                using var owned = d;
                try
                {
                    // The reported channel count and rate come from the shared-mode mix format,
                    // which is what Open will capture with.
                    using var ac = d.CreateAudioClient();
                    var fmt = ac.MixFormat;
                    list.Add(new InDevice($"wasapi:{d.ID}", $"{d.FriendlyName} (WASAPI, {fmt.Channels}ch)",
                        fmt.Channels, fmt.SampleRate, d.ID == defaultId));
                }
                catch (Exception e) { Log.D($"[Input] WASAPI '{d.ID}' を開けません: {e.Message}"); }
            }
        }
        catch (Exception e) { Log.D($"[Input] WASAPI 入力を列挙できません: {e.Message}"); }

        return list;
    }

    private void ListInputs()
    {
        var list = EnumerateInputs();
        var devs = new JsonArray(list.Select(d => (JsonNode?)new JsonObject
        {
            ["id"] = d.Id, ["name"] = d.Name, ["channels"] = d.Channels,
            ["sampleRate"] = d.Rate, ["isDefault"] = d.IsDefault,
        }).ToArray());
        var ev = EventEmitter.Event("inputs");
        ev["devices"] = devs;
        // Falls back to the first listed device, which is an ASIO one if any exist, then to ""
        // when the list is empty.
        ev["defaultId"] = list.FirstOrDefault(d => d.IsDefault)?.Id ?? list.FirstOrDefault()?.Id ?? "";
        _events.Emit(ev);
    }

    private void Open(string id, double requestedRate)
    {
        // Only one device is open at a time; reopening also stops any recording on the previous
        // device.
        CloseDevice();

        ICapture cap;
        string name;
        if (id.StartsWith("asio:", StringComparison.Ordinal))
        {
            // id[5..] strips the "asio:" prefix; the requested rate is truncated to an integer.
            cap = new AsioCapture(id[5..], (int)requestedRate, OnData);
            name = $"{id[5..]} (ASIO, {cap.Channels}ch)";
        }
        else
        {
            using var en = new MMDeviceEnumerator();
            // Any id without a known prefix, including "", opens the default capture endpoint.
            var dev = id.StartsWith("wasapi:", StringComparison.Ordinal)
                ? en.GetDevice(id[7..])
                : en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            cap = new WasapiCap(dev, (int)requestedRate, OnData);
            name = $"{dev.FriendlyName} (WASAPI, {cap.Channels}ch)";
        }

        // n may be below the device's channel count; both are reported, as "channels" and
        // "deviceChannels".
        var n = Math.Min(cap.Channels, MaxChannels);
        lock (_lock)
        {
            _n = n;
            _rate = cap.SampleRate;
            // One column is 20ms of frames: 48000 → 960 and 44100 → 882. Max(1, …) keeps a column
            // at least one frame long.
            _colFrames = Math.Max(1, (int)(_rate * 0.02));
            // Fresh arrays discard any columns still pending from a previous device.
            _curMin = new float[n]; _curMax = new float[n]; _peakAcc = new float[n]; _curN = new int[n];
            _pendMin = Enumerable.Range(0, n).Select(_ => new List<float>()).ToArray();
            _pendMax = Enumerable.Range(0, n).Select(_ => new List<float>()).ToArray();
        }
        // The capture starts only after the state is sized under the lock, so its first callback
        // sees arrays that match n.
        _capture = cap;
        cap.Start();

        var ev = EventEmitter.Event("input-opened");
        ev["id"] = id; ev["name"] = name; ev["channels"] = n;
        ev["deviceChannels"] = cap.Channels; ev["sampleRate"] = cap.SampleRate;
        ev["requestedRate"] = requestedRate;
        // 要求どおりのレートで開けたかを明示する。
        ev["rateApplied"] = cap.RateApplied;
        _events.Emit(ev);
    }

    private void CloseDevice()
    {
        // Recording is stopped first so every queued chunk is written and each header finalized
        // before the device goes away.
        if (_recording) StopRec();
        var cap = _capture;
        _capture = null;
        // With _n at 0, OnData and EmitCols do nothing for callbacks that still arrive during
        // disposal.
        lock (_lock) { _n = 0; }
        // Disposal errors are logged rather than thrown, so closing always completes.
        try { cap?.Dispose(); }
        catch (Exception e) { Log.D($"[Input] 閉じる時のエラー: {e.Message}"); }
    }

    // ── コールバック（接続先のスレッド） ──────────────────────

    private void OnData(float[] inter, int frames, int ch)
    {
        // Runs on the capture driver's thread; everything inside the lock is arithmetic, with no
        // I/O or event emission.
        byte[][]? captured = null;
        List<WavSink>? sinks = null;
        lock (_lock)
        {
            var n = _n;
            // Drops empty buffers, callbacks before open or after close, and buffers carrying
            // fewer channels than n.
            if (n == 0 || ch < n || frames == 0) return;
            // 録音時はチャンネルごとの 24bit bytes に整形し、書き込みは専用スレッドのキューへ渡す。
            if (_recording) { captured = new byte[n][]; sinks = _sinks; }
            for (var c = 0; c < n; c++)
            {
                // Copies into locals so the inner loop does not index the shared arrays on every
                // sample.
                var min = _curMin[c]; var max = _curMax[c]; var peak = _peakAcc[c]; var cnt = _curN[c];
                var buf = captured is null ? null : (captured[c] = new byte[frames * 3]);
                for (var off = 0; off < frames; off++)
                {
                    var v = inter[off * ch + c];
                    if (v < min) min = v;
                    if (v > max) max = v;
                    var a = v < 0 ? -v : v;
                    if (a > peak) peak = a;
                    if (buf is not null)
                    {
                        // Clamps and scales to signed 24-bit. Negatives use 8388608 so -1 maps to
                        // -8388608, and positives use 8388607 so 1 maps to 8388607.
                        var q = (int)MathF.Round(Math.Clamp(v, -1f, 1f) * (v < 0 ? 8388608f : 8388607f));
                        // Little-endian low three bytes. Because the shift is arithmetic, the top
                        // byte carries the sign: q = -1 gives FF FF FF.
                        buf[off * 3] = (byte)q;
                        buf[off * 3 + 1] = (byte)(q >> 8);
                        buf[off * 3 + 2] = (byte)(q >> 16);
                    }
                    // A full column moves its min/max to pending and resets. A partial column
                    // carries over to the next callback through _curN.
                    if (++cnt >= _colFrames)
                    {
                        _pendMin[c].Add(min); _pendMax[c].Add(max);
                        min = 0; max = 0; cnt = 0;
                    }
                }
                // Peak is not reset here; only EmitCols resets it, so it covers everything since
                // the last emit.
                _curMin[c] = min; _curMax[c] = max; _peakAcc[c] = peak; _curN[c] = cnt;
            }
        }
        if (captured is not null && sinks is not null)
        {
            // The byte arrays belong only to this job. s.Ch - 1 maps the 1-based channel number to
            // its array.
            _writeQueue.Add(() =>
            {
                foreach (var s in sinks)
                    if (s.Ch >= 1 && s.Ch <= captured.Length) s.Append(captured[s.Ch - 1]);
            });
        }
    }

    /// <summary>
    /// Runs on a timer thread every 40ms, concurrently with capture callbacks.
    /// </summary>
    private void EmitCols()
    {
        JsonArray mins, maxs, peaks;
        lock (_lock)
        {
            // Sends nothing while no device is open.
            if (_n == 0) return;
            mins = new JsonArray(); maxs = new JsonArray(); peaks = new JsonArray();
            for (var c = 0; c < _n; c++)
            {
                // A channel's array is empty when no column completed since the last emit.
                mins.Add(new JsonArray(_pendMin[c].Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));
                maxs.Add(new JsonArray(_pendMax[c].Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));
                peaks.Add(_peakAcc[c]);
                // Clearing here ensures each column is sent exactly once and each peak covers one
                // emit interval.
                _pendMin[c].Clear(); _pendMax[c].Clear(); _peakAcc[c] = 0;
            }
        }
        // Emitted outside the lock so capture callbacks never wait on output.
        var ev = EventEmitter.Event("input-cols");
        ev["mins"] = mins; ev["maxs"] = maxs; ev["peaks"] = peaks;
        _events.Emit(ev);
    }

    // ── 録音 ───────────────────────────────────────────────────

    private void StartRec(string? folder, List<int> channels, string? name)
    {
        // StartRec, StopRec and CloseDevice all run on the command thread, so _recording is read
        // here without the lock.
        if (_recording) { _events.EmitError("already recording"); return; }
        int n, rate;
        lock (_lock) { n = _n; rate = _rate; }
        if (n == 0) { _events.EmitError("input is not open"); return; }
        if (string.IsNullOrEmpty(folder)) { _events.EmitError("folder required"); return; }

        // Numbers outside 1..n are silently dropped; if none remain, nothing is created.
        var chans = channels.Where(c => c >= 1 && c <= n).ToList();
        if (chans.Count == 0) { _events.EmitError("no channels selected"); return; }

        Directory.CreateDirectory(folder);
        // Slashes, backslashes and colons become underscores so the name stays inside the folder;
        // an empty name falls back to a timestamp.
        var cleaned = (name ?? "").Replace('/', '_').Replace('\\', '_').Replace(':', '_').Trim();
        var baseName = cleaned.Length == 0 ? $"rec_{DateTime.Now:yyyyMMdd-HHmmss}" : cleaned;
        // A suffix is added when any selected channel's file already exists, so all channels share
        // one base: if take_ch2.wav exists, every file becomes take_2_chN.wav.
        var actual = baseName;
        // 同名があれば _2, _3 …（rec_YYYYMMDD-HHmmss_2）。
        for (var i = 2; chans.Any(c => File.Exists(Path.Combine(folder, $"{actual}_ch{c}.wav"))); i++)
            actual = $"{baseName}_{i}";

        var sinks = new List<WavSink>();
        try
        {
            // CreateNew also throws if a file appears between the check and the create; that case
            // is handled below.
            foreach (var c in chans) sinks.Add(new WavSink(c, Path.Combine(folder, $"{actual}_ch{c}.wav"), rate));
        }
        catch (Exception e)
        {
            // Sinks already created are closed with a zero-length data header.
            foreach (var s in sinks) s.Finish();
            _events.EmitError("cannot create file: " + e.Message);
            return;
        }
        // Both fields are set together, so OnData starts packing bytes from its next callback.
        lock (_lock) { _sinks = sinks; _recording = true; }

        var ev = EventEmitter.Event("rec-started");
        ev["folder"] = folder;
        ev["channels"] = new JsonArray(chans.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray());
        _events.Emit(ev);
    }

    private void StopRec()
    {
        List<WavSink> done;
        int rate;
        lock (_lock)
        {
            // After this swap, callbacks that take the lock stop packing bytes and reference no
            // sinks.
            done = _sinks;
            rate = _rate;
            _recording = false;
            _sinks = [];
        }
        // Returns when no recording was active.
        if (done.Count == 0) return;
        // 完了通知をキューに積み、直前に予約済みの書き込みをすべて吐いてからヘッダを確定する。
        using var flushed = new ManualResetEventSlim();
        _writeQueue.Add(() => { foreach (var s in done) s.Finish(); flushed.Set(); });
        // Blocks the command thread until the writer thread reaches this job, which it does only
        // after the jobs queued before it.
        flushed.Wait();

        var files = new JsonArray(done.Select(s => (JsonNode?)new JsonObject
        {
            // Each sample takes 3 bytes on one channel: 1440000 bytes at 48000Hz gives 10.0
            // seconds.
            ["ch"] = s.Ch, ["path"] = s.Path, ["seconds"] = s.Bytes / 3.0 / rate
        }).ToArray());
        var ev = EventEmitter.Event("rec-stopped");
        ev["files"] = files;
        _events.Emit(ev);
    }

    /// <summary>
    /// Rate is 0 for ASIO entries.
    /// </summary>
    private sealed record InDevice(string Id, string Name, int Channels, int Rate, bool IsDefault);

    /// <summary>ストリーミング書き込みの WAV（24bit PCM、チャンネルごと）。</summary>
    private sealed class WavSink
    {
        private readonly FileStream _fs;
        private readonly int _rate;
        public int Ch { get; }
        public string Path { get; }
        public long Bytes { get; private set; }

        public WavSink(int ch, string path, int rate)
        {
            Ch = ch; Path = path; _rate = rate;
            // CreateNew refuses an existing file, and FileShare.Read lets other readers open it
            // mid-recording. The size-0 header makes the data start at byte 44.
            _fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            _fs.Write(Header(0u));
        }

        /// <summary>
        /// A 44-byte header whose RIFF size is 36 plus the data length.
        /// </summary>
        private byte[] Header(uint dataBytes)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write("RIFF"u8); w.Write(36u + dataBytes); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16u);
            w.Write((ushort)1);                  // PCM
            w.Write((ushort)1);                  // モノラル（1ch ずつ書き出す）
            // Byte rate is rate × 3 bytes, since the file is mono 24-bit: 48000 → 144000.
            w.Write((uint)_rate); w.Write((uint)(_rate * 3)); // バイトレート
            w.Write((ushort)3);                  // ブロックサイズ
            w.Write((ushort)24);                 // 24bit
            w.Write("data"u8); w.Write(dataBytes);
            return ms.ToArray();
        }

        /// <summary>data 本体への追記（書き込み IO スレッドから）。</summary>
        public void Append(byte[] data)
        {
            // Called only on the writer thread. StopRec reads Bytes only after waiting for Finish
            // on that thread.
            _fs.Write(data);
            Bytes += data.Length;
        }

        /// <summary>ヘッダのサイズを確定して閉じる。</summary>
        public void Finish()
        {
            // Rewrites the header at offset 0 with the final data length, then closes the file.
            _fs.Flush();
            _fs.Position = 0;
            _fs.Write(Header((uint)Bytes));
            _fs.Dispose();
        }
    }

    // ── 実機 ───────────────────────────────────────────────────

    private interface ICapture : IDisposable
    {
        int Channels { get; }
        int SampleRate { get; }
        bool RateApplied { get; }
        void Start();
    }

    /// <summary>WASAPI 共有モード入力。ミックスフォーマットを開くので浮動小数は値、それ以外は整数 PCM。</summary>
    private sealed class WasapiCap : ICapture
    {
        private readonly WasapiCapture _cap;
        private readonly WaveFormat _fmt;

        public WasapiCap(MMDevice dev, int requestedRate, Action<float[], int, int> onData)
        {
            // Captures in the device's shared-mode format, so requestedRate is never applied and
            // only feeds RateApplied.
            _cap = new WasapiCapture(dev, false, 50);
            _fmt = _cap.WaveFormat;
            Channels = _fmt.Channels;
            SampleRate = _fmt.SampleRate;
            // True when no rate was requested or the mix rate already matches the request.
            RateApplied = requestedRate <= 0 || requestedRate == SampleRate;
            _cap.DataAvailable += (_, e) =>
            {
                if (e.BytesRecorded == 0) return;
                float[] inter;
                // Float data is recognised either by the plain format tag or by the extensible
                // subformat.
                if (_fmt.Encoding == WaveFormatEncoding.IeeeFloat
                    || _fmt is WaveFormatExtensible { SubFormat: var sf } && sf == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)
                {
                    inter = new float[e.BytesRecorded / 4];
                    // Raw bytes are reinterpreted directly as 32-bit floats without scaling.
                    Buffer.BlockCopy(e.Buffer, 0, inter, 0, inter.Length * 4);
                }
                else if (_fmt.BitsPerSample == 16)
                {
                    inter = new float[e.BytesRecorded / 2];
                    // Dividing by 32768 maps -32768 to -1.0 and 32767 to about 0.99997.
                    for (var i = 0; i < inter.Length; i++) inter[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                }
                else if (_fmt.BitsPerSample == 32)
                {
                    inter = new float[e.BytesRecorded / 4];
                    for (var i = 0; i < inter.Length; i++) inter[i] = BitConverter.ToInt32(e.Buffer, i * 4) / 2147483648f;
                }
                else
                {
                    // Buffers at any other depth, such as 24-bit, are dropped.
                    return;
                }
                // Passes the full device channel count; OnData reads only the first n channels of
                // each frame.
                onData(inter, inter.Length / Channels, Channels);
            };
        }

        public int Channels { get; }
        public int SampleRate { get; }
        public bool RateApplied { get; }
        public void Start() => _cap.StartRecording();

        public void Dispose()
        {
            // Stop errors are ignored so the capture is still disposed.
            try { _cap.StopRecording(); } catch { }
            _cap.Dispose();
        }
    }

    /// <summary>
    /// ASIO 入力。要求レート、次いで既定の候補の順に、ドライバが対応する最初のレートで開く。
    /// 要求と違うレートになれば rateApplied=false で告知する。
    /// </summary>
    private sealed class AsioCapture : ICapture
    {
        /// <summary>
        /// Rates tried in this order when no requested rate is supported or none is given.
        /// </summary>
        private static readonly int[] Fallback = [48000, 44100, 96000, 88200];

        private readonly AsioOut _asio;

        public AsioCapture(string driver, int requestedRate, Action<float[], int, int> onData)
        {
            _asio = new AsioOut(driver);
            // If any step below throws, the driver is disposed before rethrowing, so a failed open
            // does not keep it held.
            try
            {
                var n = _asio.DriverInputChannelCount;
                if (n <= 0) throw new InvalidOperationException($"ASIO '{driver}' に入力チャンネルがありません");
                Channels = Math.Min(n, MaxChannels);
                // A positive request is tried first; FirstOrDefault yields 0 when the driver
                // supports none of the candidates.
                var rate = (requestedRate > 0 ? new[] { requestedRate } : Array.Empty<int>())
                    .Concat(Fallback).FirstOrDefault(r => _asio.IsSampleRateSupported(r));
                if (rate == 0)
                    throw new InvalidOperationException("ドライバが対応するサンプルレートを特定できません");
                SampleRate = rate;
                RateApplied = requestedRate <= 0 || requestedRate == rate;
                // Recording starts at the driver's first input channel.
                _asio.InputChannelOffset = 0;
                // 再生は持たず（<c>null</c>）、入力だけを握る。
                _asio.InitRecordAndPlayback(null, Channels, rate);
                _asio.AudioAvailable += (_, e) =>
                {
                    var frames = e.SamplesPerBuffer;
                    // Sized as frames times the channel count the driver actually delivers.
                    var inter = new float[frames * e.InputBuffers.Length];
                    e.GetAsInterleavedSamples(inter); // ASIO は -1..1 に正規化済みの float を返す
                    onData(inter, frames, e.InputBuffers.Length);
                };
            }
            catch { _asio.Dispose(); throw; }
        }

        public int Channels { get; }
        public int SampleRate { get; }
        public bool RateApplied { get; }
        /// <summary>
        /// Play starts the driver's buffer callbacks; no output is produced.
        /// </summary>
        public void Start() => _asio.Play();

        public void Dispose()
        {
            // Stop errors are ignored so the driver is always released.
            try { _asio.Stop(); } catch { }
            _asio.Dispose();
        }
    }
}
