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
