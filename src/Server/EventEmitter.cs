/*
 * Writes events as one JSON object per line to standard output, or to the writer passed in. Event
 * builds the base object holding its "event" name, the caller adds fields, and Emit serializes it
 * outside the lock. Emit then writes, terminates and flushes the line under the lock, so lines
 * from different threads never interleave. EmitError builds "error" events and leaves out command
 * and session when they are null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StageMaster.Server;

/// <summary>stdoutへのNDJSON送出。改行は<c>\n</c>固定、書込みはスレッド間で排他し、1行ごとにFlushする。
/// 日本語はエスケープしない。</summary>
public sealed class EventEmitter
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly TextWriter _out;
    private readonly Lock _gate = new();

    public EventEmitter(TextWriter? output = null) { _out = output ?? Console.Out; }

    public void Emit(JsonObject payload)
    {
        var line = payload.ToJsonString(Options);
        using (_gate.EnterScope())
        {
            _out.Write(line);
            _out.Write('\n');
            _out.Flush();
        }
    }

    public static JsonObject Event(string name) => new() { ["event"] = name };

    public void EmitError(string message, string? command = null, string? session = null)
    {
        var payload = Event("error");
        payload["message"] = message;
        if (command is not null) payload["command"] = command;
        if (session is not null) payload["session"] = session;
        Emit(payload);
    }
}
