/*
 * Finds the 7-Zip install folder by checking an ordered list of candidate directories. It returns
 * the first one that contains both 7zG.exe and 7zFM.exe, or null if none does. Values from the
 * HKLM registry are checked before the Program Files folders.
 */
using Microsoft.Win32;

namespace SevenZipAIWin11RCM.ShellExt;

internal static class SevenZipLocator
{
    public static string? FindDirectory()
    {
        foreach (var candidate in Candidates())
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            try
            {
                // Registry values may include quotes, spaces or a trailing backslash. Invalid path
                // text throws inside this try, and the loop simply moves on to the next candidate.
                var dir = candidate.Trim().Trim('"').TrimEnd('\\');
                if (File.Exists(Path.Combine(dir, "7zG.exe")) && File.Exists(Path.Combine(dir, "7zFM.exe")))
                    return dir;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { }
        }
        return null;
    }

    private static IEnumerable<string?> Candidates()
    {
        yield return ReadValue(@"SOFTWARE\7-Zip", "Path64");
        yield return ReadValue(@"SOFTWARE\7-Zip", "Path");
        yield return ReadValue(@"SOFTWARE\WOW6432Node\7-Zip", "Path");
        // ProgramW6432 names the 64-bit Program Files folder even from a 32-bit process; when it
        // is unset, the current process's Program Files folder is used instead.
        var w6432 = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(w6432)) yield return Path.Combine(w6432, "7-Zip");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "7-Zip");
    }

    private static string? ReadValue(string subKey, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
}
