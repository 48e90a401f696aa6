/*
 * Builds one numbered list of output devices, with ASIO drivers first and then active WASAPI
 * render endpoints sorted by friendly name, and maps a stored id or the reserved SystemDefaultId
 * back to a device. Ids are assigned by position from 1 on each List call, so an id keeps its
 * meaning only while the set and order of devices stay the same. ASIO channel counts come from
 * opening each driver and caching a positive result. A driver marked as InUseAsioDriver is not
 * reopened, so it appears only if its count was cached earlier. A failure in either backend is
 * logged, and that device or backend is left out.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using StageMaster.Audio;
using StageMaster.Diagnostics;

namespace StageMaster.Output;

/// <summary>
/// バックエンドが列挙する1つの物理「出力デバイス」を表す、小さな値型。
/// </summary>
/// <remarks>
/// <see cref="Key"/> は解決時に元に戻すため保持する:
/// <c>Asio</c> なら生ドライバ名、<c>Wasapi</c> なら MMDevice の endpoint ID。
/// </remarks>
public sealed record OutputDevice(int Id, string Name, int Channels,
                                  OutputBackend Backend, string Key);

/// <summary>ASIO ドライバと WASAPI エンドポイントを安定した整数 id 付き
/// <see cref="OutputDevice"/> として統合列挙し、列挙済みリストなら
/// どの id でも解決できるようにする。</summary>
public static class DeviceEnumerator
{
    /// <summary>OS のシステム出力（WASAPI 既定エンドポイント）の予約 id。
    /// 列挙済みデバイスの id は 1 始まりのため衝突しない。</summary>
    public const int SystemDefaultId = 0;

    /// <summary>
    /// Keyed by raw driver name. Entries are never removed, so the count from a driver's first
    /// successful open is reused for the rest of the process.
    /// </summary>
    private static readonly Dictionary<string, int> AsioChannelCache = new();
    /// <summary>
    /// Holds the names of drivers whose open failure has already been logged, so repeated
    /// enumeration logs each failure once until a later success removes the entry.
    /// </summary>
    private static readonly HashSet<string> LoggedOpenFailures = new();

    /// <summary>開いている最中の ASIO ドライバ名。この起動中はキャッシュを使う。</summary>
    internal static string? InUseAsioDriver { get; set; }

    /// <summary>
    /// ASIO ドライバと WASAPI の共有モードデバイスを、安定した昇順の
    /// id 付き <see cref="OutputDevice"/> として列挙する。
    /// いずれかのバックエンドを開けないコンピュータでは、そのバックエンドから
    /// 単に除外される。
    /// </summary>
    public static IReadOnlyList<OutputDevice> List()
    {
        var devices = new List<OutputDevice>();
        int id = 1; // 0 = SystemDefault の予約値

        foreach (var driver in SafeAsioDriverNames())
        {
            // ch 数はドライバを開いて取得し、成功した値はキャッシュする。
            // 使用中のドライバはキャッシュ値のみ使う。
            var channels = GetAsioOutputChannels(driver);
            // Skips drivers that failed to open, are in use with no cached count, or report zero
            // channels. A zero count is not cached, so such a driver is tried again next time.
            if (channels is null or <= 0) continue;
            devices.Add(new OutputDevice(id++,
                DisplayName(driver, OutputBackend.Asio, channels.Value), channels.Value,
                OutputBackend.Asio, driver));
        }

        foreach (var endpoint in SafeWasapiEndpoints())
        {
            // Only the ID is kept, so each endpoint is released once it has been listed.
            using var owned = endpoint;
            try
            {
                // The channel count is the shared-mode mix format's count, the same value
                // WasapiOutput later uses. An endpoint whose audio client cannot be created is
                // logged and left out.
                using var client = endpoint.CreateAudioClient();
                int channels = client.MixFormat.Channels;
                devices.Add(new OutputDevice(id++,
                    DisplayName(endpoint.FriendlyName, OutputBackend.Wasapi, channels),
                    channels, OutputBackend.Wasapi, endpoint.ID));
            }
            catch (Exception e) { Log.D($"[Devices] WASAPI '{endpoint.ID}' を開けません: {e.Message}"); }
        }

        return devices;
    }

    // デバイス名にバックエンドと ch 数を接尾辞として付ける。
    private static string DisplayName(string rawName, OutputBackend backend, int channels)
        => $"{rawName} ({(backend == OutputBackend.Asio ? "ASIO" : "WASAPI")}, {channels}ch)";

    /// <summary>WASAPI 既定の出力エンドポイントにあたるデバイスを返す。
    /// 見つからない場合は最初のデバイスへフォールバックし、
    /// 列挙が空なら null。</summary>
    public static OutputDevice? Default(IReadOnlyList<OutputDevice> devices)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                using var def = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // Prefers the WASAPI entry whose endpoint ID matches the system default. If that
                // endpoint is not in the list, for example because it failed to open, the first
                // device is returned instead, and that is an ASIO driver whenever any were listed.
                return devices.FirstOrDefault(d => d.Backend == OutputBackend.Wasapi && d.Key == def.ID)
                       ?? devices.FirstOrDefault();
            }
        }
        catch (Exception e)
        {
            Log.D($"[Devices] デフォルト出力デバイスを取得できません: {e.Message}");
        }
        // Reached when there is no default endpoint or the lookup threw; an empty list gives null.
        return devices.FirstOrDefault();
    }

    /// <summary>
    /// ユーザの選択（安定した id）を解決する。<see cref="SystemDefaultId"/> なら
    /// <see cref="Default"/> を返し、選択がもう列挙に無い（デバイスが外された等）なら
    /// <see cref="Default"/> にフォールバックする。
    /// </summary>
    public static OutputDevice? Resolve(IReadOnlyList<OutputDevice> devices, int id) =>
        id == SystemDefaultId
            ? Default(devices)
            : devices.FirstOrDefault(d => d.Id == id) ?? Default(devices);

    // ---- 内部ヘルパ ----

    private static IEnumerable<string> SafeAsioDriverNames()
    {
        try { return AsioOut.GetDriverNames(); }
        catch (Exception e)
        {
            Log.D($"[Devices] ASIO ドライバを列挙できません: {e.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// ドライバを開いて ASIO の出力チャンネル数を取る。成功した値はキャッシュし、
    /// 開けなかった場合は null を返す。
    /// </summary>
    private static int? GetAsioOutputChannels(string driverName)
    {
        // The cache is checked before the in-use test, so a driver in use still reports its cached
        // count.
        if (AsioChannelCache.TryGetValue(driverName, out var cachedChannels))
            return cachedChannels;

        // 使用中のドライバは再度開かない。
        if (driverName == InUseAsioDriver)
        {
            Log.D($"[Devices] ASIO '{driverName}' は使用中のため ch 数を再取得しません");
            return null;
        }
        try
        {
            using var asio = new AsioOut(driverName);
            var channels = asio.DriverOutputChannelCount;
            if (channels > 0)
            {
                AsioChannelCache[driverName] = channels;
                LoggedOpenFailures.Remove(driverName); // 次に失敗したときに再び記録できるように
            }
            // A zero or negative count is returned without caching, and List drops that driver.
            return channels;
        }
        catch (Exception e)
        {
            // 失敗値はキャッシュせず、次回の列挙で再試行する。
            // 同一ドライバの失敗は 1 回だけ記録する。
            if (LoggedOpenFailures.Add(driverName))
                Log.D($"[Devices] ASIO '{driverName}' を開けません: {e.Message}");
            return null;
        }
    }

    private static IEnumerable<MMDevice> SafeWasapiEndpoints()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // ToList runs the enumeration before the enumerator is disposed at the end of the
            // using block. List then disposes each returned MMDevice one at a time.
            return enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .OrderBy(d => d.FriendlyName, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception e)
        {
            Log.D($"[Devices] WASAPI エンドポイントを列挙できません: {e.Message}");
            return Array.Empty<MMDevice>();
        }
    }

}
