/*
 * Appends leveled, timestamped lines to one log file per local calendar day. Info and Error both
 * route through Write, which does nothing while Directory is null or empty and swallows any I/O
 * failure, so callers never see an exception from logging.
 */
namespace BradaRa.Agent;

/// <summary>
/// Registro de diagnóstico (arqevik-AAAA-MM-DD.log), gravado em UTF-8.
/// </summary>
public static class AgentLog
{
    private static readonly object Sync = new();

    /// <summary>Pasta de logs; null desliga a gravação.</summary>
    public static string? Directory { get; set; }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

    private static void Write(string level, string message)
    {
        // Directory is read once into a local, so a concurrent change cannot swap folders partway
        // through a write.
        var dir = Directory;
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            // The lock serializes folder creation and appends from concurrent threads in this
            // process.
            lock (Sync)
            {
                System.IO.Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, $"arqevik-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* log nunca derruba nada */ }
    }
}
