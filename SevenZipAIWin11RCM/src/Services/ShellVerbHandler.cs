using System.Diagnostics;

namespace SevenZipAIWin11RCM.Services;

/// <summary>
/// 处理 --verb 命令行：旧版菜单的文件夹空白处条目以 add 动词调用主程序。
/// </summary>
public static class ShellVerbHandler
{
    /// <summary>处理 --verb add &lt;目录&gt;；第一个参数不是 --verb 时返回 false。</summary>
    public static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !args[0].Equals("--verb", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Exit code 2 means a usage error, and 1 means the operation failed, as for --legacy-menu.
        if (args.Length < 3 || !args[1].Equals("add", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("用法：--verb add <目录>");
            exitCode = 2;
            return true;
        }

        var folder = args[2].Trim().Trim('"');
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            Console.Error.WriteLine("目录不存在：" + args[2]);
            exitCode = 2;
            return true;
        }
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

        // The saved path wins when it still holds 7-Zip; otherwise 7-Zip is looked for again.
        var saved = SettingsStore.Load().SevenZipPath;
        var installation = (saved is null ? null : SevenZipLocator.Validate(saved)) ?? SevenZipLocator.AutoDetect();
        if (installation is null)
        {
            Console.Error.WriteLine("未找到 7-Zip，请先在设置中指定 7-Zip 安装目录。");
            Log.Write("添加到压缩包失败：未找到 7-Zip");
            exitCode = 1;
            return true;
        }

        // 7-Zip 的「添加到压缩包」对话框：压缩包放在文件夹旁边并以它命名，扩展名由 7-Zip 补上。
        var archive = Path.Combine(Path.GetDirectoryName(folder) ?? folder, Path.GetFileName(folder));
        try
        {
            using var process = Process.Start(installation.SevenZipGuiPath, ["a", "-ad", "-saa", "--", archive, folder]);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Console.Error.WriteLine("无法启动 7-Zip：" + ex.Message);
            Log.Write("启动 7zG.exe 失败：" + installation.SevenZipGuiPath, ex);
            exitCode = 1;
        }
        return true;
    }
}
