/*
 * Runs an audio playback engine driven by line-delimited JSON commands, answering with JSON
 * events. A background thread reads stdin and queues each non-empty line as a work item, and the
 * server thread in CommandLoop runs those items one at a time, dispatches commands and emits
 * time-pos events about every 100 ms. Loads check files and assign track IDs on the server thread,
 * decode on a thread-pool task, then post FinishLoad back to the server thread to register the
 * session. Commands for a session still loading, and set-device while any load is pending, wait in
 * _deferred and are replayed after each load finishes. Run opens the device before reading
 * commands, and quit or stdin closing ends the loop, after which recording, sessions and the
 * device are shut down.
 */
using System.Collections.Concurrent;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;
using StageMaster.Audio;
using StageMaster.Diagnostics;
using StageMaster.Output;

namespace StageMaster.Server;

/// <summary>StageMasterPlayback-csサーバ。stdinのJSONを読み、stdoutへJSONを返す。</summary>
/// <remarks>
/// 重いファイルI/Oは専用スレッドへ逃がし、サーバスレッド（stdinループの消費側）は
/// コマンド処理・ストリーム制御・イベント送出を担当する。
/// </remarks>
public sealed class PlaybackServer
{
    /// <summary>
    /// Spacing between time-pos emissions, and also the longest CommandLoop blocks on the queue, so
    /// it wakes to report positions even when no commands arrive.
    /// </summary>
    private static readonly TimeSpan TimePosInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Case-insensitive binding lets "command" and "Command" fill the same property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly EventEmitter _events;
    /// <summary>
    /// Work items run only by the server thread in CommandLoop; the stdin reader and the load tasks
    /// add to it through Post.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();
    /// <summary>
    /// Names of sessions whose decode task has not yet reported back; changed only on the server
    /// thread (added in HandleLoad, removed in FinishLoad).
    /// </summary>
    private readonly HashSet<string> _pendingLoads = [];
    /// <summary>
    /// A concurrent dictionary, since OnSessionEnded, reached through each session's EndOfFile
    /// callback, also looks sessions up here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServerSession> _sessions = new();
    private readonly Recorder _recorder = new();

    /// <summary>
    /// Commands held back by IsBlocked, in arrival order; FlushDeferred swaps in a fresh list
    /// before replaying.
    /// </summary>
    private List<CommandJson> _deferred = [];
    /// <summary>
    /// Assigned only on the server thread and never reset, so IDs stay unique across sessions and
    /// are not reused after unload.
    /// </summary>
    private int _nextTrackId = 1;
    /// <summary>
    /// Starts at 0, which Run passes to OpenDevice; afterwards it holds the resolved device's Id,
    /// or 0 when Resolve returned null.
    /// </summary>
    private int _currentDeviceId;
    private IAudioOutput? _output;
    private Mixer? _mixer;
    /// <summary>
    /// Checked only at the top of each loop pass, so items queued after a quit command are never
    /// run.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// With no emitter given, one is built from EventEmitter(null).
    /// </summary>
    public PlaybackServer(EventEmitter? events = null) => _events = events ?? new EventEmitter(null);

    /// <summary>メインループ。終了コマンドかstdin切断まで返らない。</summary>
    public int Run()
    {
        // The device opens before the stdin reader starts, so a setup failure returns exit code 1
        // without reading any command.
        try
        {
            OpenDevice(_currentDeviceId);
        }
        catch (Exception ex)
        {
            _events.EmitError($"engine setup failed: {ex.Message}");
            return 1;
        }

        // ready tells the client the output format before it sends commands.
        var ready = EventEmitter.Event("ready");
        ready["channelCount"] = Format.ChannelCount;
        ready["sampleRate"] = Format.SampleRate;
        _events.Emit(ready);

        StartStdinReader();
        CommandLoop();
        // bye is sent only after CommandLoop has stopped sessions and closed the device.
        _events.Emit(EventEmitter.Event("bye"));
        return 0;
    }

    /// <summary>
    /// With no output open this reports 0 channels at 48000, so events after a failed set-device
    /// show a channel count of 0.
    /// </summary>
    private HwFormat Format => _output?.Format ?? new HwFormat(0, 48000);

    /// <summary>
    /// A background thread, so a blocked ReadLine does not keep the process alive; end of input or
    /// a read error both end in a queued quit.
    /// </summary>
    private void StartStdinReader() =>
        new Thread(() =>
        {
            try
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // Whitespace and then U+FEFF byte-order marks are stripped from both ends, so
                    // a BOM before the first command does not break JSON parsing; blank lines are
                    // dropped.
                    var trimmed = line.Trim().Trim('\uFEFF');
                    if (trimmed.Length > 0)
                        EnqueueLine(trimmed);
                }
            }
            catch (Exception ex)
            {
                Log.D($"[Server] stdin の読み取りに失敗しました: {ex.Message}");
            }

            // stdinが閉じたら終了コマンドをキューに入れる
            EnqueueLine("{\"command\":\"quit\"}");
        })
        { IsBackground = true, Name = "stdin-reader" }.Start();

    /// <summary>
    /// Parsing is deferred to the server thread; the reader thread only carries text.
    /// </summary>
    private void EnqueueLine(string line) => Post(() => HandleLine(line));

    /// <summary>サーバスレッドで実行する処理をキューへ積む（スレッドセーフ）。</summary>
    private void Post(Action action) => _work.Add(action);

    // ---- メインループ: コマンド処理 + stdin切断後の終了処理 ----

    private void CommandLoop()
    {
        // Deadline for the next time-pos round.
        var nextTimePos = DateTime.UtcNow + TimePosInterval;

        while (!_quitting)
        {
            // The queue wait is what remains until the deadline, floored at zero: with 30 ms left
            // TryTake blocks up to 30 ms; after a 150 ms command the wait is 0 and TryTake only
            // polls.
            var wait = nextTimePos - DateTime.UtcNow;
            if (wait < TimeSpan.Zero)
                wait = TimeSpan.Zero;
            try
            {
                // At most one item runs per pass before the deadline check, so a steady stream of
                // commands cannot hold back time-pos events.
                if (_work.TryTake(out var action, (int)wait.TotalMilliseconds))
                    action();

                if (DateTime.UtcNow >= nextTimePos)
                {
                    EmitTimePositions();
                    // The next deadline counts from now, not from the missed one, so a late round
                    // shifts the schedule instead of firing several rounds back to back.
                    nextTimePos = DateTime.UtcNow + TimePosInterval;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a work item or from emitting positions is logged and reported
                // as an error event and the loop goes on; resetting the deadline stops a failing
                // time-pos round from repeating every pass.
                Log.D($"[Server] コマンド処理で例外: {ex}");
                _events.EmitError($"internal error: {ex.Message}");
                nextTimePos = DateTime.UtcNow + TimePosInterval;
            }
        }

        // Shutdown order is recorder, then each session, then mixer, then device, each stop caught
        // separately so one failure does not skip the rest; items left in _work or _deferred are
        // not run.
        try { _recorder.Stop(); }
        catch (Exception ex) { Log.D($"[Server] 録音の停止に失敗しました: {ex.Message}"); }
        foreach (var server in _sessions.Values)
        {
            try { server.Session.Stop(); }
            catch (Exception ex) { Log.D($"[Server] セッション停止に失敗しました: {ex.Message}"); }
        }

        _mixer?.Clear();
        CloseDevice();
    }

    private void HandleLine(string line)
    {
        CommandJson? cmd;
        try
        {
            // A payload of the literal null deserializes to null and is caught by the check below.
            cmd = JsonSerializer.Deserialize<CommandJson>(line, JsonOptions);
        }
        catch (JsonException ex)
        {
            _events.EmitError($"invalid command JSON: {ex.Message}");
            return;
        }

        if (cmd == null || string.IsNullOrEmpty(cmd.Command))
        {
            _events.EmitError("invalid command JSON: missing command");
            return;
        }

        // ロード処理中のセッション宛コマンド・ロード作業中のサウンドデバイス切替は
        // バッググラウンドロードを待ってから処理する（デバイス切替はロード成果物の
        // ミキサーを捨てるため、処理中の切替は進行中のロードを孤立させる）
        if (IsBlocked(cmd))
        {
            // Held commands keep their order and are replayed by FlushDeferred when a load
            // finishes.
            _deferred.Add(cmd);
            return;
        }

        Dispatch(cmd);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: with "A" pending, play for "A" is blocked and play for "B"
    /// is not; set-device is blocked while any load is pending, while list-devices never is.
    /// </summary>
    private bool IsBlocked(CommandJson cmd)
    {
        var session = cmd.Session;
        return session != null && _pendingLoads.Contains(session)
               || cmd.Command == "set-device" && _pendingLoads.Count > 0;
    }

    /// <summary>
    /// Command names must match exactly, case included; anything else gets an unknown-command
    /// error.
    /// </summary>
    private void Dispatch(CommandJson cmd)
    {
        switch (cmd.Command)
        {
            case "load": HandleLoad(cmd); break;
            case "play": HandlePlay(cmd); break;
            case "pause": HandlePause(cmd); break;
            case "resume": HandleResume(cmd); break;
            case "seek": HandleSeek(cmd); break;
            case "set-gain": HandleSetGain(cmd); break;
            case "set-master-gain": HandleSetMasterGain(cmd); break;
            case "stop": HandleStop(cmd); break;
            case "unload": HandleUnload(cmd); break;
            case "list-devices": HandleListDevices(); break;
            case "set-device": HandleSetDevice(cmd); break;
            case "start-recording": HandleStartRecording(cmd); break;
            case "stop-recording": HandleStopRecording(); break;
            case "quit": _quitting = true; break;
            default: _events.EmitError($"unknown command: {cmd.Command}", cmd.Command); break;
        }
    }

    /// <summary>
    /// Handlers call this only on success; list-devices, start-recording, stop-recording and quit
    /// answer only through their own events.
    /// </summary>
    private void Ack(CommandJson cmd)
    {
        var ev = EventEmitter.Event("ack");
        ev["command"] = cmd.Command;
        if (cmd.Session != null)
            ev["session"] = cmd.Session;
        _events.Emit(ev);
    }

    // ---- load: ファイルI/Oはバックグラウンドスレッドで実施 ----

    private void HandleLoad(CommandJson cmd)
    {
        var name = cmd.Session;
        if (name == null)
        {
            _events.EmitError("load requires session", "load");
            return;
        }
        var tracks = cmd.Tracks;
        if (tracks is not { Length: > 0 })
        {
            _events.EmitError("load requires tracks", "load", name);
            return;
        }
        // The mixer is captured here so its format, not a later device's, is used for decoding.
        var mixer = _mixer;
        if (mixer == null)
        {
            _events.EmitError("engine not set up", "load", name);
            return;
        }

        // 同名セッションは置き換え
        RemoveSession(name);
        // 直前のロードで膨らんだヒープを戻す
        ReclaimMemoryIfIdle();

        // Any earlier session with this name has already left the mixer, so a load that fails
        // later leaves no session under the name; master gain defaults to 0 dB.
        var session = new PlaybackSession(name) { MasterGainDb = cmd.MasterGain ?? 0 };
        // 出力バス（マスター兼ミーター）のレベルは再生状態にかかわらず常時通知する。
        session.MasterMeterCallback = info => EmitMeter("master-meter", name, null, info);

        // 構築と検証はサーバスレッドで行う。トラックIDはサーバスレッドでだけ採番される
        var server = new ServerSession(session);
        // One reader serves every track of this load, used in turn inside the decode task.
        var reader = new NAudioFileReader();
        var built = new List<(AudioTrack Track, FileSegment[] Segments)>();
        foreach (var trackJson in tracks)
        {
            // Every segment path is checked before any decoding; the first missing file ends the
            // load with an error and no pending entry, though IDs already taken by earlier tracks
            // of this request are not returned.
            var segments = TrackFactory.ToSegments(trackJson);
            foreach (var seg in segments)
            {
                if (!File.Exists(seg.FilePath))
                {
                    _events.EmitError($"file not found: {seg.FilePath}", "load", name);
                    return;
                }
            }

            var track = TrackFactory.Create(_nextTrackId++, trackJson);
            built.Add((track, segments));
        }

        // Format is fixed before the task starts; set-device is blocked while the load is pending,
        // so the mixer format stays the same until FinishLoad.
        var format = mixer.Format;
        // Marked pending before the task starts, so commands for this session that arrive
        // meanwhile are deferred.
        _pendingLoads.Add(name);

        // 重いデコードはバックグラウンドスレッドへ
        Task.Run(() =>
        {
            // The exception is kept rather than thrown so FinishLoad is always posted and always
            // clears the pending state; tracks prepare in order and the first failure stops the
            // rest.
            Exception? failure = null;
            try
            {
                foreach (var (track, segments) in built)
                    track.Prepare(segments, format, reader);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            Post(() => FinishLoad(cmd, name, server, [.. built.Select(b => b.Track)], failure));
        });
    }

    private void FinishLoad(CommandJson cmd, string name, ServerSession server, AudioTrack[] tracks, Exception? failure)
    {
        // Removed first so FlushDeferred's IsBlocked check sees this session as no longer loading.
        _pendingLoads.Remove(name);
        try
        {
            // On a decode failure, or with no mixer open, every prepared track is released and no
            // session is registered, so deferred commands for the name then get "session not
            // found".
            if (failure != null || _mixer == null)
            {
                _events.EmitError($"track prepare failed: {failure?.Message ?? "engine not set up"}", "load", name);
                foreach (var t in tracks)
                    t.Release();
                return;
            }

            var session = server.Session;
            foreach (var track in tracks)
            {
                // Copied to a local so each meter callback reports its own track's ID.
                var trackId = track.Id;
                session.Add(track).MeterCallback = info => EmitMeter("meter", name, trackId, info);
                server.TrackIds.Add(trackId);
            }

            // The session enters the mixer before it appears in _sessions; OnSessionEnded ignores
            // a name it cannot find there.
            session.EndOfFile = () => OnSessionEnded(name);
            _mixer.Add(session);
            _sessions[name] = server;

            Ack(cmd);
            var ev = EventEmitter.Event("loaded");
            ev["session"] = name;
            // The ack goes out before loaded, which carries the session duration and the track IDs
            // in load order.
            ev["duration"] = session.Duration;
            ev["trackIds"] = new JsonArray([.. server.TrackIds.Select(id => (JsonNode)JsonValue.Create(id)!)]);
            _events.Emit(ev);

            // ロードを完了させたタイミングで回収する
            ReclaimMemoryIfIdle();
        }
        finally
        {
            // Replaying in finally releases deferred commands on both the success and the failure
            // path.
            FlushDeferred();
        }
    }

    /// <summary>
    /// Swapping lists first lets a replayed command re-block: with "A" pending and [load A, play A]
    /// deferred, finishing A dispatches load A, which marks A pending again, so play A goes into
    /// the new list to wait for the second load.
    /// </summary>
    private void FlushDeferred()
    {
        var list = _deferred;
        _deferred = [];
        foreach (var cmd in list)
        {
            try
            {
                if (IsBlocked(cmd)) // 別のロードが完了するまで再度待つ
                    _deferred.Add(cmd);
                else
                    Dispatch(cmd);
            }
            catch (Exception ex)
            {
                // Each replayed command is caught on its own so one failure does not drop the
                // others.
                Log.D($"[Server] 保留コマンドの処理で例外: {ex}");
                _events.EmitError($"internal error: {ex.Message}", cmd.Command, cmd.Session);
            }
        }
    }

    // ---- 再生制御 ----

    private void HandlePlay(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        // A paused start sets Paused, which still counts as active, so time-pos events flow from
        // the start position; time defaults to 0 and looping to off.
        var paused = cmd.Paused ?? false;
        // Clearing the flag lets this run report eof again.
        server.EofEmitted = false;
        server.Playing = !paused;
        server.Paused = paused;
        // The output is started on every play.
        _output?.Start();
        server.Session.Play(cmd.Time ?? 0, paused, cmd.Loop ?? false);
        Ack(cmd);
    }

    private void HandlePause(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        // A silent master meter is sent so client meters drop at once.
        server.Session.Pause();
        server.Playing = false;
        server.Paused = true;
        EmitSilentMasterMeter(server.Session.Name);
        Ack(cmd);
    }

    private void HandleResume(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        // EofEmitted is not cleared here, so a session that already reported its end stays
        // inactive until a play or seek.
        server.Session.Resume();
        server.Playing = true;
        server.Paused = false;
        Ack(cmd);
    }

    private void HandleSeek(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        // A negative time is clamped, so -2.5 seeks to 0; clearing EofEmitted brings back time-pos
        // and lets eof fire again.
        if (cmd.Time is not { } time)
        {
            _events.EmitError("seek requires time", "seek", cmd.Session);
            return;
        }

        server.EofEmitted = false;
        server.Session.Seek(Math.Max(0, time));
        Ack(cmd);
    }

    private void HandleSetGain(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        if (cmd.Gain is not { } gain)
        {
            _events.EmitError("set-gain requires gain", "set-gain", cmd.Session);
            return;
        }

        // With a track ID only that track changes, and an unknown ID changes nothing but is still
        // acknowledged; without one, every track in the session gets the gain.
        if (cmd.Track is { } trackId)
        {
            var player = server.Session.Find(trackId);
            if (player != null)
                player.Track.GainDb = gain;
        }
        else
        {
            server.Session.SetGainAll(gain);
        }

        Ack(cmd);
    }

    private void HandleSetMasterGain(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        if (cmd.Gain is not { } gain)
        {
            _events.EmitError("set-master-gain requires gain", "set-master-gain", cmd.Session);
            return;
        }

        server.Session.MasterGainDb = gain;
        Ack(cmd);
    }

    private void HandleStop(CommandJson cmd)
    {
        var server = RequireSession(cmd);
        if (server == null)
            return;
        server.Session.Stop();
        server.Playing = false;
        server.Paused = false;
        server.EofEmitted = true; // 明示stop後はEOFイベントを出さない
        EmitSilentMasterMeter(server.Session.Name);
        Ack(cmd);
    }

    private void HandleUnload(CommandJson cmd)
    {
        // The silent meter and the ack go out even when no session has this name.
        var name = cmd.Session;
        if (name == null)
        {
            _events.EmitError("unload requires session", "unload");
            return;
        }

        // 出力無音の明示通知
        EmitSilentMasterMeter(name);
        RemoveSession(name);
        ReclaimMemoryIfIdle();
        Ack(cmd);
    }

    // ---- Output / 録音 ----

    private void HandleListDevices()
    {
        // defaultId falls back to 0 when Default finds no device; the reply is a devices event
        // with no ack.
        var devices = DeviceEnumerator.List();
        var ev = EventEmitter.Event("devices");
        ev["devices"] = new JsonArray(devices
            .Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["channels"] = d.Channels })
            .ToArray());
        ev["defaultId"] = DeviceEnumerator.Default(devices)?.Id ?? 0;
        _events.Emit(ev);
    }

    /// <summary>
    /// All sessions are removed before switching, so even a failed switch leaves none; after a
    /// failure _output and _mixer stay null until a later set-device succeeds.
    /// </summary>
    private void HandleSetDevice(CommandJson cmd)
    {
        // 既存セッションはすべて破棄する
        foreach (var name in _sessions.Keys.ToArray())
            RemoveSession(name);

        // A missing id means 0; the event reports the ID that was actually resolved, which can
        // differ from the one requested.
        var id = cmd.Id ?? 0;
        try
        {
            CloseDevice();
            OpenDevice(id);
        }
        catch (Exception ex)
        {
            _events.EmitError($"set-device failed: {ex.Message}", "set-device");
            return;
        }

        Ack(cmd);
        var ev = EventEmitter.Event("device-changed");
        ev["id"] = _currentDeviceId;
        ev["channelCount"] = Format.ChannelCount;
        ev["sampleRate"] = Format.SampleRate;
        _events.Emit(ev);
    }

    private void HandleStartRecording(CommandJson cmd)
    {
        if (cmd.Folder == null)
        {
            _events.EmitError("start-recording requires folder", "start-recording");
            return;
        }

        if (_mixer == null)
        {
            _events.EmitError("engine not set up", "start-recording");
            return;
        }

        try
        {
            // The sample rate is rounded to whole hertz for the recorder, so 44100.0 becomes
            // 44100.
            var files = _recorder.Start(cmd.Folder, Format.ChannelCount, (int)Math.Round(Format.SampleRate));
            var ev = EventEmitter.Event("recording-started");
            ev["channelCount"] = Format.ChannelCount;
            ev["files"] = new JsonArray([.. files.Select(f => (JsonNode)JsonValue.Create(f)!)]);
            _events.Emit(ev);
        }
        catch (Exception ex)
        {
            _events.EmitError($"start-recording failed: {ex.Message}", "start-recording");
        }
    }

    private void HandleStopRecording()
    {
        // Not caught here; an exception reaches CommandLoop's handler and is reported as an
        // internal error.
        var files = _recorder.Stop();
        var ev = EventEmitter.Event("recording-stopped");
        ev["files"] = new JsonArray([.. files.Select(f => (JsonNode)JsonValue.Create(f)!)]);
        _events.Emit(ev);
    }

    private void OpenDevice(int deviceId)
    {
        // Resolve may return null; the device ID then becomes 0.
        var device = DeviceEnumerator.Resolve(DeviceEnumerator.List(), deviceId);
        var (output, mixer) = AudioOutputFactory.OpenWithMixer(device, AudioOutputFactory.DefaultSampleRate);
        output.DeviceLost += OnDeviceLost;
        _output = output;
        _mixer = mixer;
        // The same recorder is attached to each newly opened mixer.
        mixer.Recorder = _recorder;
        _currentDeviceId = device?.Id ?? 0;
        Log.D($"[Server] デバイス: [{_currentDeviceId}] {output.DeviceName}");
    }

    private void CloseDevice()
    {
        var output = _output;
        if (output == null)
            return;
        // Unsubscribed before Dispose, so this output no longer calls OnDeviceLost; both fields
        // are cleared even when Dispose throws.
        output.DeviceLost -= OnDeviceLost;
        try
        {
            output.Dispose();
        }
        catch (Exception ex)
        {
            Log.D($"[Server] 出力デバイスの解放に失敗しました: {ex.Message}");
        }

        _output = null;
        _mixer = null;
    }

    /// <summary>
    /// Only logs and reports the loss; the device stays open and sessions are kept.
    /// </summary>
    private void OnDeviceLost(string reason)
    {
        Log.D($"[Server] 出力デバイスを失いました: {reason}");
        _events.EmitError($"output device lost: {reason}");
    }

    // ---- 非同期イベント ----

    private void OnSessionEnded(string name)
    {
        // TrySetEof makes this fire at most once per play or seek, even if the end is reported
        // repeatedly. Sessions that were stopped or not playing are ignored. Playing stays set, so
        // a seek back from the end brings time-pos and eof again.
        if (!_sessions.TryGetValue(name, out var server) || !server.Playing || !server.TrySetEof())
            return;

        // The master meter drops to silence before eof is sent, as on pause and stop.
        EmitSilentMasterMeter(name);
        var ev = EventEmitter.Event("eof");
        ev["session"] = name;
        _events.Emit(ev);
    }

    private void EmitTimePositions()
    {
        foreach (var (name, server) in _sessions)
        {
            // Paused sessions still report their position; stopped sessions and ones that reached
            // their end do not.
            if (!server.IsActive)
                continue;
            var ev = EventEmitter.Event("time-pos");
            ev["session"] = name;
            ev["time"] = server.Session.PositionSeconds;
            _events.Emit(ev);
        }
    }

    private void EmitSilentMasterMeter(string session)
    {
        // At least one channel is reported even with no device open; phase is 0 for two or more
        // channels and omitted for mono, so stereo yields two SilenceDb values each for rms and
        // peak.
        var channels = Math.Max(1, Format.ChannelCount);
        var silent = new float[channels];
        Array.Fill(silent, FadeCurve.SilenceDb);
        EmitMeter("master-meter", session, null, new MeterInfo(silent, silent, channels >= 2 ? 0f : null));
    }

    private void EmitMeter(string eventName, string session, int? trackId, MeterInfo info)
    {
        var ev = EventEmitter.Event(eventName);
        ev["session"] = session;
        // track is added only for per-track meters; master meters leave it out.
        if (trackId is { } id)
            ev["track"] = id;
        ev["rms"] = ToJsonArray(info.Rms);
        ev["peak"] = ToJsonArray(info.Peak);
        if (info.PhaseCorrelation is { } phase)
            ev["phase"] = phase;
        _events.Emit(ev);
    }

    private static JsonArray ToJsonArray(float[] values) =>
        new(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray());

    // ---- 共通 ----

    private ServerSession? RequireSession(CommandJson cmd)
    {
        // A missing name and an unknown name give different errors, both tagged with the command.
        var name = cmd.Session;
        if (name == null)
        {
            _events.EmitError($"{cmd.Command} requires session", cmd.Command);
            return null;
        }

        if (!_sessions.TryGetValue(name, out var server))
        {
            _events.EmitError($"session not found: {name}", cmd.Command, name);
            return null;
        }

        return server;
    }

    /// <summary>トラックが1本も再生中でなければヒープを回収する。</summary>
    /// <remarks>
    /// LOHを一度だけコンパクションする設定にして強制gen2回収を行い、膨らんだヒープを戻す。
    /// 回収前後の総メモリ量をDebugログに「回収: before → after」として残す。
    /// </remarks>
    private void ReclaimMemoryIfIdle()
    {
        // Returns when no mixer is open or any track is playing, so a full collection never pauses
        // active playback.
        if (_mixer is not { HasPlayingTracks: false })
            return;

        var before = GC.GetTotalMemory(false);
        // CompactOnce applies to the next blocking full collection, so it is set right before the
        // forced compacting collect; sizes are logged in whole MB, so 157,286,400 bytes show as
        // 150MB.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

        var after = GC.GetTotalMemory(false);
        Log.D($"[Server] メモリ回収: {before / (1024 * 1024)}MB → {after / (1024 * 1024)}MB");
    }

    /// <summary>
    /// Callbacks are cleared before the session leaves the mixer, so a removed session no longer
    /// sends eof or master meters under a name that a replacing load may reuse.
    /// </summary>
    private void RemoveSession(string name)
    {
        if (!_sessions.TryRemove(name, out var server))
            return;
        server.Session.EndOfFile = null;
        server.Session.MasterMeterCallback = null;
        _mixer?.Remove(server.Session);
    }

    /// <summary>
    /// Server-side state kept beside each PlaybackSession; the eof flag is an int so TrySetEof can
    /// use Interlocked from the EndOfFile callback.
    /// </summary>
    private sealed class ServerSession
    {
        private int _eofEmitted;

        public ServerSession(PlaybackSession session) => Session = session;

        public PlaybackSession Session { get; }
        public List<int> TrackIds { get; } = [];
        public bool Playing { get; set; }
        public bool Paused { get; set; }

        public bool EofEmitted
        {
            get => Volatile.Read(ref _eofEmitted) != 0;
            set => Volatile.Write(ref _eofEmitted, value ? 1 : 0);
        }

        /// <summary>終端到達を一度だけ通知する。</summary>
        public bool TrySetEof() => Interlocked.CompareExchange(ref _eofEmitted, 1, 0) == 0;

        /// <summary>
        /// A session counts as active while playing or paused and until its end is reported, so a
        /// playing session past eof sends no more time-pos events.
        /// </summary>
        public bool IsActive => (Playing || Paused) && !EofEmitted;
    }
}
