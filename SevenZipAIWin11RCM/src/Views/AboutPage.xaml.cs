/*
 * Fills the about page's text blocks and link targets from AppInfo once, right after
 * InitializeComponent has created the named controls, adding Chinese labels before the version,
 * author and license.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Views
{
    /// <summary>
    /// 关于页：显示 AppInfo 中的名称、版本、作者、许可证与开源地址。
    /// </summary>
    public sealed partial class AboutPage : Page
    {
        public AboutPage()
        {
            this.InitializeComponent();

            NameText.Text = AppInfo.DisplayName;
            VersionText.Text = "版本 " + AppInfo.Version;
            AuthorText.Text = "作者：" + AppInfo.Author;
            LicenseText.Text = "许可证：" + AppInfo.License;
            // new Uri throws UriFormatException for a string that is not an absolute URI, so a bad
            // AppInfo link stops the page from being constructed.
            GitHubLink.NavigateUri = new Uri(AppInfo.GitHubUrl);
            BlogLink.NavigateUri = new Uri(AppInfo.BlogUrl);
            RepositoryLink.NavigateUri = new Uri(AppInfo.RepositoryUrl);
            CloneUrlText.Text = AppInfo.RepositoryCloneUrl;
        }
    }
}
