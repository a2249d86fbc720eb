/*
 * Finds an installed 7-Zip by walking candidate folders from registry values, Program Files
 * folders, the app's own folder and PATH entries, and accepting the first that holds both 7zG.exe
 * and 7zFM.exe. Candidates come from iterators, so later sources are not read once a match is
 * found. Validate also normalizes user-entered paths (quotes, environment variables, an exe path
 * turned into its folder) and reads the version from 7zFM.exe; the installer calls it to confirm a
 * finished install. Registry and version-read errors become null or empty results, so detection
 * carries on.
 */
using Microsoft.Win32;

namespace SevenZipAIWin11RCM.Services;

/// <summary>
/// 本地已安装 7-Zip 的识别与校验。探测顺序：注册表（64/32 位视图，HKLM/HKCU）→ Program Files → 本程序目录 → PATH。
/// 每个候选目录都必须通过校验：同目录存在 7zG.exe 与 7zFM.exe。
/// </summary>
public static class SevenZipLocator
{
    /// <summary>按探测顺序返回第一个通过校验的安装，并记录其发现来源。</summary>
    public static SevenZipInstallation? AutoDetect()
    {
        foreach (var (directory, source) in EnumerateCandidates())
        {
            var installation = Validate(directory);
            // Validate leaves Source empty, and the with-expression fills in the label of the
            // source that produced the match.
            if (installation is not null) return installation with { Source = source };
        }
        return null;
    }

    /// <summary>校验并构造一个候选目录（可接受目录路径或 7zG/7zFM 可执行文件路径）。</summary>
    public static SevenZipInstallation? Validate(string directoryOrExePath)
    {
        // Null from normalization means the input was blank or not a usable path.
        var directory = NormalizeDirectory(directoryOrExePath);
        if (directory is null) return null;

        foreach (var name in RequiredFiles)
        {
            // Both files must exist; missing either one rejects the folder.
            if (!File.Exists(Path.Combine(directory, name))) return null;
        }
        return new SevenZipInstallation(directory, ReadVersion(directory), string.Empty);
    }

    /// <summary>规范化为完整目录路径；文件路径会取其所在目录。</summary>
    public static string? NormalizeDirectory(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var path = input.Trim().Trim('"');
        try
        {
            // Expansion lets input such as "%ProgramFiles%\7-Zip" resolve.
            path = Environment.ExpandEnvironmentVariables(path);
            // Any existing file path is replaced by its folder, so "C:\Program
            // Files\7-Zip\7zFM.exe" becomes "C:\Program Files\7-Zip".
            if (File.Exists(path)) path = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
            path = Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        // A path that trims down to nothing counts as invalid.
        return path.Length > 0 ? path : null;
    }

    private static string ReadVersion(string directory)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(directory, "7zFM.exe"));
            // ProductVersion is preferred over FileVersion, and an empty string results when
            // neither is set.
            var version = info.ProductVersion ?? info.FileVersion;
            if (!string.IsNullOrWhiteSpace(version)) return version.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("读取 7-Zip 版本失败", ex);
        }
        return string.Empty;
    }

    private static IEnumerable<(string Directory, string Source)> EnumerateCandidates()
    {
        foreach (var item in FromRegistry()) yield return item;

        // ProgramW6432 holds the 64-bit Program Files folder even in a 32-bit process. Blank roots
        // are skipped, and case-insensitive Distinct keeps equal roots from being probed twice.
        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return (Path.Combine(root!, "7-Zip"), "Program Files");
        }

        // The app-folder candidate comes after Program Files and before PATH.
        yield return (Path.Combine(AppInfo.AppDirectory, "7-Zip"), "应用目录");

        // PATH entries are probed last.
        foreach (var dir in FromPathVariable()) yield return dir;
    }

    /// <summary>注册表探测：HKLM Path/Path64/Path32、HKCU、卸载项 InstallLocation 多路径。</summary>
    private static IEnumerable<(string Directory, string Source)> FromRegistry()
    {
        var hivesAndSources = new[]
        {
            (Hive: RegistryHive.LocalMachine, Source: "注册表"),
            (Hive: RegistryHive.CurrentUser, Source: "注册表(用户)")
        };

        // On a 64-bit OS both views are read, the 64-bit view first.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };

        // The order is HKLM 64-bit, HKLM 32-bit, HKCU 64-bit, then HKCU 32-bit. Each reads Path64,
        // Path and Path32, then InstallLocation, giving up to 16 candidates; repeats are not
        // removed, so Validate may check one folder several times.
        foreach (var (hive, source) in hivesAndSources)
        {
            foreach (var view in views)
            {
                // 7-Zip 安装程序写入的键值
                foreach (var valueName in new[] { "Path64", "Path", "Path32" })
                {
                    var value = ReadRegistryValue(hive, view, @"SOFTWARE\7-Zip", valueName);
                    if (!string.IsNullOrWhiteSpace(value)) yield return (value, source);
                }

                // 卸载项 InstallLocation（若存在）
                var location = ReadRegistryValue(hive, view,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\7-Zip", "InstallLocation");
                if (!string.IsNullOrWhiteSpace(location)) yield return (location!, source);
            }
        }
    }

    private static string? ReadRegistryValue(RegistryHive hive, RegistryView view, string subKey, string valueName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey);
            // A missing key yields null through the null-conditional. A value that is not a string
            // also becomes null through the "as" cast.
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Access and IO errors count as "not found", so one unreadable hive does not stop the
            // scan.
            return null;
        }
    }

    private static IEnumerable<(string Directory, string Source)> FromPathVariable()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path)) yield break;
        // PathSeparator is ";" on Windows, and empty segments are dropped.
        foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = part.Trim().Trim('"');
            // Each entry is treated as a folder, so it passes only if both executables sit
            // directly in it.
            if (candidate.Length > 0) yield return (candidate, "PATH 环境变量");
        }
    }

    private static readonly string[] RequiredFiles = { "7zG.exe", "7zFM.exe" };
}
