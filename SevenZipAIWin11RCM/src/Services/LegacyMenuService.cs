/*
 * Registers and removes a classic Explorer context-menu extension, writing only under
 * HKCU\Software\Classes. Install first requires the COM host DLL beside the app. It then writes
 * the CLSID key and its InprocServer32, and points a handler entry at that CLSID in each scope. It
 * also deletes stale verb keys, blanks 7-Zip's own handler entries and adds a folder-background
 * verb that runs this program. Uninstall deletes these keys and the blanked 7-Zip entries.
 * KeyExists treats access errors as a missing key, while DeleteKeyTree logs them and rethrows.
 */
using System.IO;
using Microsoft.Win32;

namespace SevenZipAIWin11RCM.Services;

/// <summary>
/// 旧版右键菜单管理器。
/// 支持文件、文件夹、磁盘驱动器和文件夹内空白处菜单。
/// </summary>
public static class LegacyMenuService
{
    /// <summary>
    /// Written in braces wherever it serves as the CLSID key name or as a handler entry's value.
    /// </summary>
    private const string HandlerClassId = "6F2B7C51-9E4A-4E3D-9C2B-5A7E1F0D3C48";
    private const string HandlerKeyName = "7zAIWin11RCM";
    /// <summary>
    /// Name of 7-Zip's own handler entry, which Install overrides in HKCU with an empty default
    /// value.
    /// </summary>
    private const string BuiltInHandlerKeyName = "7-Zip";
    private const string ComHostFileName = "SevenZipAIWin11RCM.ShellExt.comhost.dll";
    private const string AppPathValueName = "AppPath";

    // 注册到顶层入口，避免某些 Explorer 进程不会枚举文件类型 ProgID 下的
    // Classic Shell Extensions。
    private static readonly string[] HandlerScopes =
    [
        "*",
        "Directory",
        "Drive",
        "Folder",
    ];

    /// <summary>
    /// Top-level keys under Software\Classes that RemoveObsoleteEntries deletes during both install
    /// and uninstall.
    /// </summary>
    private static readonly string[] ObsoleteCommandKeys =
    [
        "7zAIWin11RCM.File",
        "7zAIWin11RCM.Folder",
        "7zAIWin11RCM.Background",
    ];

    /// <summary>
    /// COM host expected in a shell subfolder of the application directory; Install refuses to run
    /// if it is absent.
    /// </summary>
    public static string HandlerDllPath =>
        Path.Combine(AppInfo.AppDirectory, "shell", ComHostFileName);

    public static bool IsHandlerAvailable => File.Exists(HandlerDllPath);

    /// <summary>
    /// Any single scope's handler entry or the background verb key counts as installed, so a
    /// partial registration still reports true.
    /// </summary>
    public static bool IsInstalled()
    {
        foreach (var scope in HandlerScopes)
        {
            if (KeyExists($@"Software\Classes\{scope}\shellex\ContextMenuHandlers\{HandlerKeyName}"))
            {
                return true;
            }
        }

        return KeyExists($@"Software\Classes\Directory\Background\shell\{HandlerKeyName}");
    }

    /// <summary>
    /// 读取壳扩展 CLSID 下 InprocServer32 登记的处理程序路径，供诊断界面判断路径是否一致。
    /// </summary>
    public static string? GetRegisteredHandlerPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Classes\CLSID\{{{HandlerClassId}}}\InprocServer32");
            // Returns the default value, which Install sets to the DLL path; returns null if the
            // key or value is missing or access fails.
            return key?.GetValue(null) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    public static void Apply(string sevenZipDirectory, bool enabled)
    {
        if (enabled)
        {
            Install(sevenZipDirectory);
        }
        else
        {
            Uninstall();
        }
    }

    public static void Install(string sevenZipDirectory)
    {
        var shellDllPath = HandlerDllPath;
        // Checked before any registry write, so a missing DLL leaves the registry unchanged.
        if (!File.Exists(shellDllPath))
        {
            throw new FileNotFoundException($"缺少壳扩展文件：{shellDllPath}", shellDllPath);
        }

        var clsidKeyPath = $@"Software\Classes\CLSID\{{{HandlerClassId}}}";
        using (var clsidKey = Registry.CurrentUser.CreateSubKey(clsidKeyPath, true)
                              ?? throw new IOException($"无法创建注册表项 HKCU\\{clsidKeyPath}"))
        {
            clsidKey.SetValue(null, "7-Zip 右键菜单（7zAIWin11RCM）",
                RegistryValueKind.String);
            clsidKey.SetValue(AppPathValueName, AppInfo.ExecutablePath,
                RegistryValueKind.String);

            using var inprocKey = clsidKey.CreateSubKey("InprocServer32", true)
                                  ?? throw new IOException(
                                      $@"无法创建注册表项 HKCU\{clsidKeyPath}\InprocServer32");
            inprocKey.SetValue(null, shellDllPath, RegistryValueKind.String);
            // "Both" lets COM load the handler into either single-threaded or multithreaded
            // apartments of the calling Explorer thread.
            inprocKey.SetValue("ThreadingModel", "Both", RegistryValueKind.String);
        }

        foreach (var scope in HandlerScopes)
        {
            var handlerPath = $@"Software\Classes\{scope}\shellex\ContextMenuHandlers\{HandlerKeyName}";
            using var handlerKey = Registry.CurrentUser.CreateSubKey(handlerPath, true)
                                   ?? throw new IOException($"无法创建注册表项 HKCU\\{handlerPath}");
            // The braced CLSID is what Explorer follows from each scope to the InprocServer32
            // entry written above.
            handlerKey.SetValue(null, $"{{{HandlerClassId}}}", RegistryValueKind.String);
        }

        // A throw in any later step leaves the handler keys already written in place; nothing here
        // undoes them.
        RemoveObsoleteEntries();
        SuppressBuiltInHandler();
        WriteBackgroundVerb(sevenZipDirectory);
        Log.Write($"旧版右键菜单已注册：{shellDllPath}（7-Zip：{sevenZipDirectory}）");
    }

    /// <summary>
    /// 清空 7-Zip 对应 ContextMenuHandlers 条目的默认值。已存在且默认值为
    /// 空的键会让 7-Zip Shell Extension 拒绝加载，但我们的独立 CLSID 保持不变。
    /// </summary>
    private static void SuppressBuiltInHandler()
    {
        foreach (var scope in HandlerScopes)
        {
            var builtInPath = $@"Software\Classes\{scope}\shellex\ContextMenuHandlers\{BuiltInHandlerKeyName}";
            // CreateSubKey creates the entry when absent, so the empty default is written in every
            // scope even where HKCU held no 7-Zip entry before.
            using var builtInKey = Registry.CurrentUser.CreateSubKey(builtInPath, true);
            if (builtInKey is null)
            {
                continue;
            }

            builtInKey.SetValue(null, string.Empty, RegistryValueKind.String);
        }
    }

    private static void RestoreBuiltInHandler()
    {
        foreach (var scope in HandlerScopes)
        {
            var parentPath = $@"Software\Classes\{scope}\shellex\ContextMenuHandlers";
            // 启用时在 HKCU 写入了默认值为空的 7-Zip 条目；禁用时删除键才能让其重新生效。
            DeleteKeyTree(parentPath, BuiltInHandlerKeyName);
        }
    }

    private static void WriteBackgroundVerb(string sevenZipDirectory)
    {
        // Spaces and quotes are stripped first, so " "C:\7-Zip" " resolves to C:\7-Zip; a relative
        // path resolves against the current directory.
        var fullSevenZipDir = Path.GetFullPath(sevenZipDirectory.Trim().Trim('"'));
        var sevenZipFileManagerIcon = Path.Combine(fullSevenZipDir, "7zFM.exe");
        var relativeKey = $@"Software\Classes\Directory\Background\shell\{HandlerKeyName}";
        using var key = Registry.CurrentUser.CreateSubKey(relativeKey, true)
                        ?? throw new IOException($"无法创建注册表项 HKCU\\{relativeKey}");
        key.SetValue(null, "7-Zip 添加到压缩包", RegistryValueKind.String);
        key.SetValue("MUIVerb", "7-Zip 添加到压缩包", RegistryValueKind.String);
        key.SetValue("Icon", sevenZipFileManagerIcon, RegistryValueKind.String);

        // 文件夹空白处由主程序以 add 动词处理当前目录。
        using var commandKey = key.CreateSubKey("command", true)
                               ?? throw new IOException($"无法创建注册表项 HKCU\\{relativeKey}\\command");
        // %V expands to the folder whose background was clicked, so right-clicking inside D:\Docs
        // runs the program with --verb add "D:\Docs".
        commandKey.SetValue(
            null,
            $"\"{AppInfo.ExecutablePath}\" --verb add \"%V\"",
            RegistryValueKind.String);
    }

    public static void Uninstall()
    {
        foreach (var scope in HandlerScopes)
        {
            var parentPath = $@"Software\Classes\{scope}\shellex\ContextMenuHandlers";
            // DeleteKeyTree skips absent keys, so uninstalling twice or after a partial install
            // does not fail.
            DeleteKeyTree(parentPath, HandlerKeyName);
        }

        DeleteKeyTree(@"Software\Classes\CLSID", $"{{{HandlerClassId}}}");
        // This also deletes the background verb written by WriteBackgroundVerb, because its key
        // lies under a scope listed in RemoveObsoleteEntries.
        RemoveObsoleteEntries();
        RestoreBuiltInHandler();
        Log.Write("旧版右键菜单已移除");
    }

    private static void RemoveObsoleteEntries()
    {
        // Unlike HandlerScopes this includes Directory\Background, so during Install the
        // background verb is deleted here and then rewritten by WriteBackgroundVerb.
        string[] currentScopes =
        [
            "*",
            "Directory",
            "Drive",
            "Folder",
            @"Directory\Background",
        ];

        foreach (var scope in currentScopes)
        {
            DeleteKeyTree($@"Software\Classes\{scope}\shell", HandlerKeyName);
        }

        foreach (var keyName in ObsoleteCommandKeys)
        {
            DeleteKeyTree(@"Software\Classes", keyName);
        }
    }

    private static bool KeyExists(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            return key is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static void DeleteKeyTree(string parentPath, string keyName)
    {
        try
        {
            using var parent = Registry.CurrentUser.OpenSubKey(parentPath, true);
            // The child is opened only to test that it exists and is disposed before deletion; a
            // missing parent or child returns silently.
            using (var child = parent?.OpenSubKey(keyName))
            {
                if (parent is null || child is null)
                {
                    return;
                }
            }

            // With throwOnMissingSubKey false, a key removed between the check and this call is
            // not an error.
            parent.DeleteSubKeyTree(keyName, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The error is logged with the full HKCU path and rethrown, so Install or Uninstall
            // stops at the first failed deletion.
            Log.Write($"删除注册表项失败：HKCU\\{parentPath}\\{keyName}", ex);
            throw;
        }
    }
}
