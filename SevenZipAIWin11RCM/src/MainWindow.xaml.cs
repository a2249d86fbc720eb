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
