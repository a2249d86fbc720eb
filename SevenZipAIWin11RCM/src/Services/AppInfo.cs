/*
 * Supplies the program's fixed constants plus a version string and file locations read at run
 * time. The registry code uses the executable path and base directory from here.
 */
using System.IO;
using System.Reflection;

namespace SevenZipAIWin11RCM.Services;

/// <summary>程序固定信息；作者和开源地址通过代码常量统一维护。</summary>
public static class AppInfo
{
    public const string DisplayName = "7-Zip 右键菜单助手";
    public const string Author = "Solvorix";
    public const string GitHubUrl = "https://github.com/Solvorix";
    public const string BlogUrl = "https://solvorix.example";
    public const string RepositoryUrl = "https://github.com/Solvorix/7zAIWin11RCM";
    public const string RepositoryCloneUrl = "https://github.com/Solvorix/7zAIWin11RCM.git";
    public const string License = "MIT License";

    public static string Version
    {
        get
        {
            var assembly = typeof(AppInfo).Assembly;
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                // Build metadata after '+' is dropped, so "1.4.0+abc123" yields "1.4.0". An index
                // of 0 keeps the whole string, so the result is never empty.
                var metadataIndex = informationalVersion.IndexOf('+');
                return metadataIndex > 0
                    ? informationalVersion[..metadataIndex]
                    : informationalVersion;
            }

            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    /// <summary>
    /// When the runtime cannot report the process path, this falls back to the base directory plus
    /// the expected executable name.
    /// </summary>
    public static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "7zAIWin11RCM.exe");

    public static string AppDirectory => AppContext.BaseDirectory;
}
