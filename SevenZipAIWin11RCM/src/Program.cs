namespace SevenZipAIWin11RCM
{
    public static class Program
    {
        [System.STAThread]
        private static int Main(string[] args)
        {
            // 命令行分发：按钮调用、旧版菜单管理、诊断。
            if (Services.ShellVerbHandler.TryHandle(args, out var shellCode))
            {
                return shellCode;
            }
            if (TryHandleLegacyMenu(args, out var legacyCode))
            {
                return legacyCode;
            }
            if (TryHandleModernMenuDiag(args))
            {
                return 0;
            }

            // The command-line handlers run before COM wrappers and XAML start, so those paths
            // exit with their code and never create a window.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Microsoft.UI.Xaml.Application.Start((p) =>
            {
                // This sync context makes awaits started on the UI thread resume on the dispatcher
                // thread.
                System.Threading.SynchronizationContext.SetSynchronizationContext(
                    new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
            return 0;
        }

        /// <summary>处理 --legacy-menu on|off [--seven-zip 路径] 命令行。</summary>
        private static bool TryHandleLegacyMenu(string[] args, out int exitCode)
        {
            exitCode = 0;
            // The flag is matched case-insensitively and needs an action argument after it.
            if (args.Length < 2 || !args[0].Equals("--legacy-menu", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var action = args[1].Trim().ToLowerInvariant();
            if (action is not ("on" or "off"))
            {
                Console.Error.WriteLine("用法：--legacy-menu on|off [--seven-zip <目录>]");
                // Exit code 2 means a usage error, and 1 means the operation failed.
                exitCode = 2;
                return true;
            }

            try
            {
                if (action == "off")
                {
                    Services.LegacyMenuService.Uninstall();
                    Console.WriteLine("旧版右键菜单已移除。");
                    return true;
                }

                // --seven-zip is only read for "on"; "off" ignores it.
                var seven = ReadOption(args, "--seven-zip");
                var installation = seven == null
                    ? Services.SevenZipLocator.AutoDetect()
                    : Services.SevenZipLocator.Validate(seven);
                // This is null when auto-detection finds nothing or the given path fails
                // validation.
                if (installation == null)
                {
                    Console.Error.WriteLine(seven == null
                        ? "未找到 7-Zip 安装目录，请用 --seven-zip 指定。"
                        : "路径无效：" + seven);
                    exitCode = 1;
                    return true;
                }

                Services.LegacyMenuService.Install(installation.Directory);
                Console.WriteLine("旧版右键菜单已写入：" + installation.Directory);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("操作失败：" + ex.Message);
                exitCode = 1;
            }
            return true;
        }

        /// <summary>处理 --modern-menu diag，仅打印诊断并退出。</summary>
        private static bool TryHandleModernMenuDiag(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("--modern-menu", StringComparison.OrdinalIgnoreCase)
                || !args[1].Equals("diag", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                foreach (var line in Services.ModernMenuService.Diagnose())
                {
                    Console.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("诊断失败：" + ex.Message);
            }
            // This returns true even after a failure, so Main exits with 0 either way.
            return true;
        }

        private static string? ReadOption(string[] args, string name)
        {
            var index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Only the first match counts. The result is null when the option is missing or is the
            // last argument.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
