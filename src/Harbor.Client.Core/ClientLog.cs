/*
 * Appends local-time-stamped lines to a per-day log file, holding one lock across writers so lines
 * don't interleave, and drops IOException failures so logging doesn't throw them to the caller.
 */
namespace Harbor.Client.Core;

public static class ClientLog
{
    private static readonly Lock WriteLock = new();

    public static void Write(string message)
    {
        try
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(ClientPaths.LogDir);
                // The name takes the current local date in yyyyMMdd form, so lines written after
                // midnight land in the next day's file.
                File.AppendAllText(Path.Combine(ClientPaths.LogDir, $"client-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
    }
}
