/*
 * Runs a WinUI wizard dialog that downloads a 7-Zip installer from a release list and installs it
 * or upgrades an existing installation. When the dialog opens, it either jumps straight to
 * downloading a preset release or fetches the release catalog, falling back to a built-in list.
 * After that, every press of the primary button is routed by the shared _step field, and each step
 * stores its output in fields the next step reads: _selectedAsset, then _installerPath, then
 * _targetDirectory. GoToStep is the only place that sets _step and redraws the panels and buttons.
 * Closing the dialog cancels _cts, which stops any pending fetch, download or install.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Dialogs;

/// <summary>
/// 下载、安装或更新 7-Zip 的四步向导：选版本 → 下载安装包 → 确认安装位置 → 执行安装。
/// </summary>
public sealed partial class InstallSevenZipDialog : ContentDialog
{
    /// <summary>
    /// Installing and Done share the finish panel; only Installing also shows the progress panel
    /// and blocks closing.
    /// </summary>
    private enum Step { Version, Download, Directory, Installing, Done }

    /// <summary>
    /// Cancelled when the dialog closes; its token is passed to every network and install call, and
    /// checks of IsCancellationRequested stop UI updates after close.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts empty so the Count checks in GoToStep and the finally block are valid before any
    /// fetch completes.
    /// </summary>
    private IReadOnlyList<SevenZipRelease> _releases = Array.Empty<SevenZipRelease>();
    private SevenZipRelease? _selectedRelease;
    private SevenZipAsset? _selectedAsset;
    private string? _installerPath;
    private string _targetDirectory = string.Empty;
    private Step _step;

    /// <summary>安装/更新成功后的目录。</summary>
    public string? InstalledPath { get; private set; }

    /// <summary>指定版本时由上游提供，会跳过版本选择直接开始下载。</summary>
    public SevenZipRelease? PresetRelease { get; set; }

    /// <summary>现有 7-Zip 安装目录；非空时在该目录上执行覆盖升级。</summary>
    public string? UpdateTargetDirectory { get; set; }

    /// <summary>
    /// An update skips version selection and fixes the target directory, so the wizard shows 2
    /// numbered steps instead of 3.
    /// </summary>
    private bool IsUpdate => !string.IsNullOrWhiteSpace(UpdateTargetDirectory);

    public InstallSevenZipDialog()
    {
        InitializeComponent();

        Opened += ContentDialog_Opened;
        PrimaryButtonClick += ContentDialog_PrimaryButtonClick;
        Closing += ContentDialog_Closing;
        Closed += (_, _) => _cts.Cancel();
    }

    private async void ContentDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // 下载或更新已经指定版本时，直接进入第二步：下载安装包
        if (PresetRelease is not null)
        {
            // The preset path never fetches the catalog, so _releases stays empty here.
            _selectedRelease = PresetRelease;
            _selectedAsset = PresetRelease.PickForCurrentArchitecture();
            if (_selectedAsset is null)
            {
                // Because _releases is empty, GoToStep leaves the Next button disabled, and the
                // user can only cancel.
                GoToStep(Step.Version);
                FetchBar.Severity = InfoBarSeverity.Error;
                FetchBar.Title = "没有可用的安装包";
                FetchBar.Message = $"7-Zip {PresetRelease.Version} 没有适用于当前系统的安装包。";
                FetchBar.IsOpen = true;
                return;
            }
            await StartDownloadAsync();
            return;
        }

        // 安装：让用户在线挑版本
        GoToStep(Step.Version);
        VersionRing.IsActive = true;
        VersionRing.Visibility = Visibility.Visible;
        try
        {
            var result = await SevenZipReleaseCatalog.FetchAsync(_cts.Token);
            // The dialog was closed while the fetch was running, so the controls are left
            // untouched.
            if (_cts.IsCancellationRequested)
            {
                return;
            }
            // An empty online list is treated like a failed fetch and replaced with the built-in
            // releases.
            _releases = result.Releases.Count > 0 ? result.Releases : SevenZipReleaseCatalog.BuiltInReleases;
            VersionBox.ItemsSource = _releases;
            if (_releases.Count > 0)
            {
                VersionBox.SelectedIndex = 0;
            }
            if (!string.IsNullOrEmpty(result.Warning))
            {
                FetchBar.Severity = InfoBarSeverity.Warning;
                FetchBar.Message = result.Warning;
                FetchBar.IsOpen = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // 网络失败：退回到内置列表，允许用户直接安装内置版本
            Log.Write("读取 7-Zip 版本列表失败", ex);
            _releases = SevenZipReleaseCatalog.BuiltInReleases;
            VersionBox.ItemsSource = _releases;
            if (_releases.Count > 0)
            {
                VersionBox.SelectedIndex = 0;
            }
            FetchBar.Severity = InfoBarSeverity.Warning;
            FetchBar.Message = $"无法获取在线版本列表，已回退到内置版本：{ex.Message}";
            FetchBar.IsOpen = true;
        }
        finally
        {
            VersionRing.IsActive = false;
            VersionRing.Visibility = Visibility.Collapsed;
            // The button state is only changed if the wizard is still on version selection, so a
            // later step's button is not overwritten.
            if (_step == Step.Version)
            {
                IsPrimaryButtonEnabled = _releases.Count > 0 && _selectedAsset is not null;
            }
        }
    }

    /// <summary>安装进行中禁止关闭对话框，防止残留文件。</summary>
    private void ContentDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // Together with the empty Close button text set in GoToStep, this keeps the dialog open
        // until the installer has finished.
        if (_step == Step.Installing)
        {
            args.Cancel = true;
        }
    }

    private async void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the default close keeps the wizard open between steps; only the Done step
        // closes it, through Hide. Installing has no case because its button is disabled.
        args.Cancel = true;
        switch (_step)
        {
            case Step.Version:
                await StartDownloadAsync();
                break;
            // The Download step's button is only enabled after a failure, when it reads as a
            // retry, so pressing it starts the download again.
            case Step.Download:
                await StartDownloadAsync();
                break;
            case Step.Directory:
                await StartInstallAsync();
                break;
            case Step.Done:
                Hide();
                break;
        }
    }

    private void VersionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedRelease = VersionBox.SelectedItem as SevenZipRelease;
        _selectedAsset = _selectedRelease?.PickForCurrentArchitecture();
        VersionHintText.Text = _selectedAsset is null
            ? "该版本没有适用于当前系统的安装包，请换一个版本。"
            : $"将下载 {_selectedAsset.Name}（{_selectedAsset.SizeText}），来自 7-Zip 官方 GitHub Release。";
        // After the dialog has closed, a late selection change must not re-enable the button.
        if (_step == Step.Version && !_cts.IsCancellationRequested)
        {
            IsPrimaryButtonEnabled = _selectedAsset is not null;
        }
    }

    private async Task StartDownloadAsync()
    {
        // Reached from the Version step when the chosen release has no asset for this machine; the
        // wizard stays on that step.
        if (_selectedAsset is null)
        {
            FetchBar.Severity = InfoBarSeverity.Error;
            FetchBar.Message = "请先选择一个可用的版本。";
            FetchBar.IsOpen = true;
            return;
        }

        GoToStep(Step.Download);
        DownloadBar.Value = 0;
        DownloadDetail.Text = "正在连接…";
        DownloadTitle.Text = IsUpdate ? $"正在下载 7-Zip {_selectedRelease?.Version} 安装包…" : "正在下载安装包…";
        DownloadNameText.Text = _selectedAsset.Name;
        DownloadErrorBar.IsOpen = false;

        // Progress<T> captures the UI synchronization context when it is created, so these
        // callbacks can safely update the controls during the background download.
        var progress = new Progress<DownloadProgress>(value =>
        {
            DownloadBar.Value = value.Percent;
            DownloadDetail.Text = value.DetailText;
        });
        try
        {
            _installerPath = await SevenZipInstaller.DownloadAsync(_selectedAsset, progress, _cts.Token);
            // The bar is forced to 100 in case the last progress report fell short.
            DownloadBar.Value = 100;
            DownloadDetail.Text = "下载完成";
            // The target fields are filled before the directory panel becomes visible.
            PrepareDirectoryStep();
            GoToStep(Step.Directory);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Write("下载 7-Zip 安装包失败", ex);
            DownloadErrorBar.Severity = InfoBarSeverity.Error;
            DownloadErrorBar.Title = "下载失败";
            DownloadErrorBar.Message = ex.Message;
            DownloadErrorBar.IsOpen = true;
            // GoToStep disabled the button for the Download step; it is re-enabled here as a retry
            // that calls StartDownloadAsync again.
            PrimaryButtonText = "重试";
            IsPrimaryButtonEnabled = true;
            CloseButtonText = "取消";
        }
    }

    private void PrepareDirectoryStep()
    {
        InstallBar.IsOpen = false;
        // In an update, the directory is the existing installation and cannot be changed, so the
        // browse button is hidden.
        if (IsUpdate)
        {
            // 现有安装目录，更新安装
            _targetDirectory = UpdateTargetDirectory!;
            TargetBox.Text = UpdateTargetDirectory!;
            BrowseButton.Visibility = Visibility.Collapsed;
            DirectoryHintText.Text = "会在现有安装目录上覆盖升级，7-Zip 原有设置与右键集成保持在原位。";
            InstallHintText.Text = "更新需要管理员权限，稍后会弹出 UAC 提示。";
            return;
        }
        // Fresh installs start from the default root passed through ResolveTargetDirectory, the
        // same function applied to a folder picked by the user.
        _targetDirectory = SevenZipInstaller.ResolveTargetDirectory(SevenZipInstaller.DefaultInstallRoot);
        TargetBox.Text = _targetDirectory;
        BrowseButton.Visibility = Visibility.Visible;
        DirectoryHintText.Text = "会在所选目录下自动创建 7-Zip 子文件夹；若已直接选中 7-Zip 目录则原样使用。";
        InstallHintText.Text = "安装到该目录需要管理员权限，稍后会弹出 UAC 提示。";
    }

    private async void BrowseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            };
            // FolderPicker needs at least one file type filter entry before it can be shown.
            picker.FileTypeFilter.Add("*");
            // In a WinUI 3 desktop app, a picker must be given its owner window handle before use.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, App.WindowHandle);

            var folder = await picker.PickSingleFolderAsync();
            // A null result means the user dismissed the picker, so the previous directory is
            // kept.
            if (folder is not null)
            {
                _targetDirectory = SevenZipInstaller.ResolveTargetDirectory(folder.Path);
                TargetBox.Text = _targetDirectory;
            }
        }
        catch (Exception ex)
        {
            Log.Write("选择 7-Zip 安装目录失败", ex);
            InstallBar.Severity = InfoBarSeverity.Error;
            InstallBar.Title = "无法打开文件夹选择器";
            InstallBar.Message = ex.Message;
            InstallBar.IsOpen = true;
        }
    }

    private async Task StartInstallAsync()
    {
        // The downloaded file may have been removed since the download; in that case the wizard
        // sends the user back to the download step with a retry button.
        if (string.IsNullOrWhiteSpace(_installerPath) || !File.Exists(_installerPath))
        {
            GoToStep(Step.Download);
            DownloadErrorBar.Severity = InfoBarSeverity.Error;
            DownloadErrorBar.Title = "安装包已丢失";
            DownloadErrorBar.Message = "请重新下载安装包。";
            DownloadErrorBar.IsOpen = true;
            PrimaryButtonText = "重试";
            IsPrimaryButtonEnabled = true;
            return;
        }

        // This fallback covers an empty _targetDirectory by using the same default as
        // PrepareDirectoryStep.
        var target = string.IsNullOrWhiteSpace(_targetDirectory)
            ? SevenZipInstaller.ResolveTargetDirectory(SevenZipInstaller.DefaultInstallRoot)
            : _targetDirectory;

        // Entering Installing before the await blocks closing and hides the Close button while the
        // installer runs.
        GoToStep(Step.Installing);
        try
        {
            var result = await SevenZipInstaller.InstallAsync(_installerPath, target, _cts.Token);
            if (result.Success)
            {
                // The directory reported by the installer takes precedence over the requested one
                // when it is not null.
                InstalledPath = result.Directory ?? target;
                GoToStep(Step.Done);
                FinishBar.Severity = InfoBarSeverity.Success;
                FinishBar.Title = IsUpdate ? "更新成功" : "安装成功";
                FinishBar.Message = result.Message;
                FinishBar.IsOpen = true;
            }
            else
            {
                // On failure, the wizard returns to the directory step so the user can change the
                // location or press the start button again.
                GoToStep(Step.Directory);
                InstallBar.Severity = InfoBarSeverity.Error;
                InstallBar.Title = "安装未完成";
                InstallBar.Message = result.Message;
                InstallBar.IsOpen = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Write("安装 7-Zip 失败", ex);
            GoToStep(Step.Directory);
            InstallBar.Severity = InfoBarSeverity.Error;
            InstallBar.Title = "安装失败";
            InstallBar.Message = ex.Message;
            InstallBar.IsOpen = true;
        }
    }

    /// <summary>
    /// If the app resources have no AccentButtonStyle, this returns null and the primary button
    /// keeps its default style.
    /// </summary>
    private static Microsoft.UI.Xaml.Style? AccentStyle
    {
        get
        {
            Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var value);
            return value as Microsoft.UI.Xaml.Style;
        }
    }

    private void GoToStep(Step step)
    {
        _step = step;
        var verb = IsUpdate ? "更新" : "安装";
        // Example: a fresh install titles the download step "2/3", while an update, with no
        // version step, titles it "1/2".
        var total = IsUpdate ? "2" : "3";
        VersionStep.Visibility = step == Step.Version ? Visibility.Visible : Visibility.Collapsed;
        DownloadStep.Visibility = step == Step.Download ? Visibility.Visible : Visibility.Collapsed;
        DirectoryStep.Visibility = step == Step.Directory ? Visibility.Visible : Visibility.Collapsed;
        FinishStep.Visibility = step is Step.Installing or Step.Done ? Visibility.Visible : Visibility.Collapsed;
        // The accent style only marks steps where the button is an action the user is expected to
        // take; Download and Installing use the default style.
        PrimaryButtonStyle = step is Step.Version or Step.Directory or Step.Done ? AccentStyle : null;
        InstallingPanel.Visibility = step == Step.Installing ? Visibility.Visible : Visibility.Collapsed;

        switch (step)
        {
            case Step.Version:
                Title = $"{verb} 7-Zip（1/{total} 选择版本）";
                PrimaryButtonText = "下一步";
                CloseButtonText = "取消";
                // Example: if the release list is loaded but the selected release has no matching
                // asset, this evaluates to false.
                IsPrimaryButtonEnabled = _releases.Count > 0 && _selectedAsset is not null;
                break;
            case Step.Download:
                // 安装 7-Zip 时下载是第 2 步；更新 7-Zip 时跳过了「选择版本」，下载变成第 1 步
                Title = $"{verb} 7-Zip（{(IsUpdate ? "1" : "2")}/{total} 下载安装包）";
                PrimaryButtonText = "下一步";
                CloseButtonText = "取消";
                // Stays disabled while downloading; success moves to Directory and failure turns
                // the button into a retry.
                IsPrimaryButtonEnabled = false;
                break;
            case Step.Directory:
                Title = $"{verb} 7-Zip（{(IsUpdate ? "2" : "3")}/{total} 确认安装位置）";
                PrimaryButtonText = IsUpdate ? "开始更新" : "开始安装";
                CloseButtonText = "取消";
                IsPrimaryButtonEnabled = true;
                break;
            case Step.Installing:
                Title = $"正在{verb} 7-Zip";
                PrimaryButtonText = $"{verb}中…";
                InstallingText.Text = IsUpdate
                    ? "正在更新，请在弹出的 UAC 提示中选择「是」…"
                    : "正在安装，请在弹出的 UAC 提示中选择「是」…";
                // An empty text hides the ContentDialog Close button.
                CloseButtonText = string.Empty;
                IsPrimaryButtonEnabled = false;
                break;
            case Step.Done:
                Title = $"{verb}完成";
                PrimaryButtonText = "完成";
                // Done has no Close button, so the only way out is the primary button, which calls
                // Hide.
                CloseButtonText = string.Empty;
                IsPrimaryButtonEnabled = true;
                break;
        }
    }
}
