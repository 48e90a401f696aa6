namespace StageMaster.Diagnostics;

/// <summary>
/// デバッグログ。stdout は両サーバの NDJSON が使うため、1 呼び出し 1 行で stderr に書く。
/// </summary>
public static class Log
{
    public static void D(string message) => Console.Error.WriteLine(message);
}
