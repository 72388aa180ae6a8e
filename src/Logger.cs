/*
 * Appends timestamped INFO and ERROR lines to a file next to the application binaries. Init names
 * and empties the file, and every write swallows its own errors, so before Init runs, writes fail
 * silently.
 */
namespace VelbeLia;

internal static class Logger
{
    private static string _logFilePath = "";

    public static void Init(string fileName)
    {
        try
        {
            _logFilePath = Path.Combine(AppContext.BaseDirectory, fileName);
            File.WriteAllText(_logFilePath, "");
        }
        catch { }
    }

    public static void Info(string msg)
    {
        Write("INFO", msg);
    }

    public static void Error(string msg)
    {
        Write("ERROR", msg);
    }

    private static void Write(string level, string msg)
    {
        try
        {
            File.AppendAllText(_logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] {level} {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
