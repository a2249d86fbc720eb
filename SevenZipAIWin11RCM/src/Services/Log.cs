namespace SevenZipAIWin11RCM.Services;

/// <summary>简单的文本日志，写在数据目录下；写日志本身失败时静默忽略。</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string LogFile => Path.Combine(SettingsStore.DataDirectory, "7zAIWin11RCM.log");

    public static void Write(string message) => Write(message, null);

    public static void Write(string message, Exception? exception)
    {
        var text = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
        if (exception is not null) text += exception + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                File.AppendAllText(LogFile, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never break the caller.
            }
        }
    }
}
