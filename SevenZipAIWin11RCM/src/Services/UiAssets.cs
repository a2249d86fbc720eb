using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SevenZipAIWin11RCM.Services;

/// <summary>界面用到的图片资源。</summary>
public static class UiAssets
{
    /// <summary>标题栏图标：程序目录下的 Assets\app.ico，也就是 ConfigureWindow 设为窗口图标的文件。</summary>
    public static ImageSource AppIcon =>
        new BitmapImage(new Uri(Path.Combine(AppInfo.AppDirectory, "Assets", "app.ico")));
}
