using System;

namespace SevenZipAIWin11RCM
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// Main application window.
        /// </summary>
        public static MainWindow MainWindow { get; private set; }

        public App()
        {
            this.InitializeComponent();
            UnhandledException += (_, e) =>
            {
                // The exception is only logged and is not marked handled.
                Services.Log.Write("未处理异常：" + e.Message, e.Exception);
            };
        }

        /// <summary>
        /// This is 0 until OnLaunched has created the main window.
        /// </summary>
        public static nint WindowHandle => MainWindow == null ? 0 : WinRT.Interop.WindowNative.GetWindowHandle(MainWindow);

        /// <summary>
        /// Invoked when the application is launched normally by the end user.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            MainWindow = new MainWindow();
            MainWindow.Activate();
        }
    }
}
namespace SevenZipAIWin11RCM
{
    /// <summary>
    /// Main application window.
    /// </summary>
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        private const int DefaultWidth = 1120;
        private const int DefaultHeight = 800;

        private readonly global::Microsoft.UI.Windowing.AppWindow _appWindow;

        public MainWindow()
        {
            this.InitializeComponent();

            Title = "7-Zip 右键菜单助手";
            PaneVersionText.Text = "版本 " + Services.AppInfo.Version;
            TitleBarIcon.Source = Services.UiAssets.AppIcon;

            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));

            ConfigureWindow();
            ApplyBackdrop();

            // Selecting the first item raises SelectionChanged, which navigates to the settings
            // page. It must come after InitializeComponent so Nav and ContentFrame exist.
            Nav.SelectedItem = Nav.MenuItems[0];
        }

        /// <summary>整理标题栏外观与窗口尺寸。</summary>
        private void ConfigureWindow()
        {
            _appWindow.Title = "7-Zip 右键菜单助手";

            var icoPath = System.IO.Path.Combine(Services.AppInfo.AppDirectory, "Assets", "app.ico");
            // A missing icon file is not an error; the window keeps its default icon.
            if (System.IO.File.Exists(icoPath))
            {
                _appWindow.SetIcon(icoPath);
            }

            _appWindow.Resize(new Windows.Graphics.SizeInt32(DefaultWidth, DefaultHeight));
            CenterOnScreen();

            var titleBar = _appWindow.TitleBar;
            if (titleBar != null)
            {
                titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            }
        }

        private void CenterOnScreen()
        {
            try
            {
                var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                    _appWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
                // Math.Max keeps the window at the work area's top-left edge when the area is
                // smaller than the default size. For example, a 1920×1040 work area gives x = X +
                // 400 and y = Y + 120.
                var x = area.X + Math.Max(0, (area.Width - DefaultWidth) / 2);
                var y = area.Y + Math.Max(0, (area.Height - DefaultHeight) / 2);
                _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
            }
            catch (Exception ex)
            {
                Services.Log.Write("窗口居中失败", ex);
            }
        }

        private void ApplyBackdrop()
        {
            try
            {
                if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported())
                {
                    SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop
                    {
                        Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base
                    };
                    // Return here so the solid-colour fallback below is not applied over Mica.
                    return;
                }
            }
            catch (Exception ex)
            {
                Services.Log.Write("启用 Mica 材质失败，回退为纯色背景", ex);
            }

            // This is reached when Mica is unsupported or enabling it threw.
            SystemBackdrop = null;
            RootGrid.Background = (Microsoft.UI.Xaml.Media.Brush)
                Microsoft.UI.Xaml.Application.Current.Resources["ApplicationPageBackgroundThemeBrush"];
        }

        private void Nav_SelectionChanged(
            Microsoft.UI.Xaml.Controls.NavigationView sender,
            Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs args)
        {
            // Ignore a cleared selection or an item without a string tag.
            if (args.SelectedItem is not Microsoft.UI.Xaml.Controls.NavigationViewItem item || item.Tag is not string tag)
            {
                return;
            }

            // Any tag other than "about" falls back to the settings page.
            var pageType = tag == "about"
                ? typeof(Views.AboutPage)
                : typeof(Views.SettingsPage);

            // This skips navigating to the page already shown, so reselecting an item does not
            // replay the transition.
            if (ContentFrame.CurrentSourcePageType != pageType)
            {
                ContentFrame.Navigate(pageType, null,
                    new Microsoft.UI.Xaml.Media.Animation.EntranceNavigationTransitionInfo());
            }
        }
    }
}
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
