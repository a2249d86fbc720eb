/*
 * Drives a settings page that keeps a 7-Zip install directory and two shell context-menu options
 * in sync with a persisted AppSettings snapshot and with what is actually installed on the system.
 * The Loaded handler reads the stored snapshot into the controls, re-registers the legacy menu if
 * its registered handler path has drifted, and then asynchronously queries the live menu status.
 * Edits are compared against the _saved snapshot to enable Save and Cancel. Save validates the
 * path, installs or removes each menu, persists the result and echoes the final state back to the
 * controls. _suspendTracking silences change events while code writes to the controls, and _busy
 * locks the controls during long system writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SevenZipAIWin11RCM.Dialogs;
using SevenZipAIWin11RCM.Services;
using WinRT.Interop;

namespace SevenZipAIWin11RCM.Views
{
    /// <summary>
    /// 设置页：管理 7-Zip 路径与两种右键菜单（旧版菜单写 HKCU、新版菜单安装扩展）。
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        // 上次保存的状态；界面上的修改只有与它不同时「保存」才亮起。
        private AppSettings _saved = AppSettings.CreateDefault();
        // 程序正在同步界面时临时屏蔽各控件的事件，避免产生「未保存」误判。
        private bool _suspendTracking;
        // 正在写入系统时为 true：各控件禁用点击，防止重复触发（例如安装到一半又点一次）。
        private bool _busy;

        public SettingsPage()
        {
            this.InitializeComponent();
            // Loading is deferred to Loaded rather than done here, and LoadState runs again each
            // time the event fires.
            this.Loaded += SettingsPage_Loaded;
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadState();
            // Fire-and-forget: the status query finishes after LoadState, so the page shows saved
            // values first and live menu status a moment later.
            _ = RefreshIntegrationStatusAsync();
        }

        #region 状态同步

        /// <summary>把已保存的设置、7-Zip 路径、菜单总开关读入界面。</summary>
        private void LoadState()
        {
            // _saved is replaced wholesale, so any edits not yet saved are discarded whenever this
            // runs, including from CancelButton_Click.
            _saved = SettingsStore.Load();

            // 首次运行没有设置文件时，直接帮用户填上自动查找到的路径，省去一步操作。
            if (string.IsNullOrWhiteSpace(_saved.SevenZipPath))
            {
                // Auto-detection only fills an empty or whitespace path, and the detected
                // directory is saved immediately, so this first-run default does not show up as an
                // unsaved change.
                SevenZipInstallation detected = SevenZipLocator.AutoDetect();
                if (detected != null)
                {
                    _saved.SevenZipPath = detected.Directory;
                    SettingsStore.Save(_saved);
                }
            }

            // Writing the checkboxes would raise MenuOption_Changed; the flag makes that handler
            // return early so the programmatic writes are not treated as user edits.
            _suspendTracking = true;
            PathBox.Text = _saved.SevenZipPath ?? string.Empty;
            ModernMenuCheck.IsChecked = _saved.EnableModernMenu;
            LegacyMenuCheck.IsChecked = _saved.EnableLegacyMenu;
            _suspendTracking = false;

            // Both refreshes run after the flag is cleared, so the badge and the Save button
            // reflect the values just loaded.
            UpdatePathStatus();
            UpdateDirtyState();

            // Self-healing runs before the pending prompt, so a repaired registration counts as
            // installed when PromptIfPending checks it.
            SelfHealLegacyMenu();
            PromptIfPending();
        }

        /// <summary>
        /// 程序路径可能发生变化，注册表里登记的仍指向之前的位置。
        /// 检测到两者不一致且旧版菜单确实还开着时，自动重新注册一次。
        /// </summary>
        private void SelfHealLegacyMenu()
        {
            // Nothing is repaired when the user has turned the legacy menu off, or when it is not
            // registered at all; that second case is left to PromptIfPending and Save.
            if (!_saved.EnableLegacyMenu || !LegacyMenuService.IsInstalled())
            {
                return;
            }

            // The comparison ignores case, so a path that differs only in letter case is not
            // treated as moved.
            if (string.Equals(LegacyMenuService.GetRegisteredHandlerPath(), LegacyMenuService.HandlerDllPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Re-registration needs a valid 7-Zip directory; if the saved path no longer
            // validates, the stale registration is left as it is.
            SevenZipInstallation installation = SevenZipLocator.Validate(_saved.SevenZipPath);
            if (installation == null)
            {
                return;
            }

            // Failures are only logged, because this runs during page load and should not block
            // the UI.
            try
            {
                LegacyMenuService.Install(installation.Directory);
                Log.Write("检测到程序路径变化，已自动重新注册旧版右键菜单");
            }
            catch (Exception ex)
            {
                Log.Write("自动重新注册旧版右键菜单失败", ex);
            }
        }

        /// <summary>有未应用的变更时提示一下，避免用户以为设置已经生效。</summary>
        private void PromptIfPending()
        {
            // The prompt appears only when the saved settings ask for the legacy menu but it is
            // not registered, for example on first run after auto-detection.
            if (!_saved.EnableLegacyMenu || LegacyMenuService.IsInstalled())
            {
                return;
            }

            ResultBar.Severity = InfoBarSeverity.Informational;
            ResultBar.Title = "默认设置还未应用";
            ResultBar.Message = "当前勾选了「添加至 Windows 11 旧版右键菜单」，点击右下角「保存」即可写入注册表。";
            ResultBar.IsOpen = true;
        }

        /// <summary>读取界面当前的配置。</summary>
        private AppSettings ReadUi()
        {
            // IsChecked is a nullable bool; comparing it with true maps both false and the
            // indeterminate null to false. The path is trimmed, so surrounding spaces alone do not
            // count as a change.
            return new AppSettings
            {
                SevenZipPath = PathBox.Text?.Trim(),
                EnableModernMenu = ModernMenuCheck.IsChecked == true,
                EnableLegacyMenu = LegacyMenuCheck.IsChecked == true
            };
        }

        private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Unlike MenuOption_Changed, this handler does not check _suspendTracking, so
            // programmatic path writes also refresh the badge; UpdateDirtyState still returns
            // early until the page has loaded.
            UpdatePathStatus();
            UpdateDirtyState();
        }

        private void MenuOption_Changed(object sender, RoutedEventArgs e)
        {
            // IsLoaded guards against Checked/Unchecked events raised while XAML sets initial
            // values, before the page is loaded and _saved holds real data.
            if (_suspendTracking || !IsLoaded)
            {
                return;
            }
            UpdateDirtyState();
        }

        /// <summary>根据当前路径显示检测结果（也就是界面上提示的版本信息）。</summary>
        private void UpdatePathStatus()
        {
            string text = PathBox.Text;
            // Validation runs on every keystroke, so the badge and both buttons follow the typed
            // text live.
            SevenZipInstallation installation = SevenZipLocator.Validate(text);

            // The install and update buttons are mutually exclusive: install shows only when no
            // valid installation is found, and update only when one is.
            InstallSevenZipButton.Visibility = installation == null ? Visibility.Visible : Visibility.Collapsed;
            UpdateSevenZipButton.Visibility = installation == null ? Visibility.Collapsed : Visibility.Visible;

            if (installation == null)
            {
                // Empty input gets a neutral badge rather than an error, so an unset path is not
                // presented as a mistake.
                if (string.IsNullOrWhiteSpace(text))
                {
                    SetBadge(BadgeState.Neutral, "未指定", "\uE946"); // Info
                    DetectBar.Severity = InfoBarSeverity.Warning;
                    DetectBar.Title = "未检测到 7-Zip";
                    DetectBar.Message = "可以手动指定安装目录，或点击「安装 7-Zip」下载并安装。";
                }
                else
                {
                    SetBadge(BadgeState.Critical, "路径无效", "\uE711"); // Cancel
                    DetectBar.Severity = InfoBarSeverity.Warning;
                    DetectBar.Title = "没有找到可用的 7-Zip";
                    DetectBar.Message = @"在「" + text + "」下未找到 7zG.exe 或 7zFM.exe，请重新选择目录，或点击「安装 7-Zip」。";
                }
                DetectBar.IsOpen = true;
                return;
            }

            // The badge falls back to a generic ready label when the installation has no version
            // string, for example when version information could not be read.
            SetBadge(BadgeState.Success, string.IsNullOrEmpty(installation.Version)
                ? "已就绪" : "7-Zip " + installation.Version, "\uE73E"); // CheckMark
            DetectBar.Severity = InfoBarSeverity.Success;
            DetectBar.Title = "已找到 7-Zip";

            string detail = string.IsNullOrEmpty(installation.Version)
                ? installation.Directory
                : installation.Directory + " · 版本 " + installation.Version;
            // Source is appended only when present; for example a directory with version 23.01 and
            // a source of registry would give "dir · 版本 23.01 · 来源：registry".
            if (!string.IsNullOrEmpty(installation.Source))
            {
                detail += " · 来源：" + installation.Source;
            }
            DetectBar.Message = detail;
            DetectBar.IsOpen = true;
        }

        /// <summary>界面是否与已保存的设置不一致；一致时「保存」按钮保持禁用。</summary>
        private void UpdateDirtyState()
        {
            // Before Loaded, _saved may still be the default instance, so comparing against it
            // would give a false dirty state.
            if (!IsLoaded)
            {
                return;
            }

            // Dirty means the controls differ from the last successful save. Save and Cancel also
            // stay disabled while _busy is set, even when there are changes.
            bool dirty = !ReadUi().ContentEquals(_saved);
            SaveButton.IsEnabled = dirty && !_busy;
            CancelButton.IsEnabled = dirty && !_busy;
            DirtyText.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetBadge(BadgeState state, string text, string glyph)
        {
            string background;
            string foreground;
            // Neutral has no case of its own and falls through to the default secondary colours.
            switch (state)
            {
                case BadgeState.Success:
                    background = "SystemFillColorSuccessBackgroundBrush";
                    foreground = "SystemFillColorSuccessBrush";
                    break;
                case BadgeState.Critical:
                    background = "SystemFillColorCriticalBackgroundBrush";
                    foreground = "SystemFillColorCriticalBrush";
                    break;
                default:
                    background = "ControlFillColorSecondaryBrush";
                    foreground = "TextFillColorSecondaryBrush";
                    break;
            }

            // The icon and the text share one foreground brush, so they always match in colour.
            PathBadge.Background = ResourceBrush(background);
            PathBadgeText.Foreground = ResourceBrush(foreground);
            PathBadgeText.Text = text;
            PathBadgeIcon.Glyph = glyph;
            PathBadgeIcon.Foreground = ResourceBrush(foreground);
        }

        private static Microsoft.UI.Xaml.Media.Brush ResourceBrush(string key)
        {
            // If the key is missing or is not a Brush, a new empty SolidColorBrush is returned, so
            // callers never assign null.
            return Application.Current.Resources[key] as Microsoft.UI.Xaml.Media.Brush
                   ?? new Microsoft.UI.Xaml.Media.SolidColorBrush();
        }

        #endregion

        #region 事件处理

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FolderPicker();
                // A FolderPicker needs at least one file type filter, so "*" is added even though
                // only folders are picked.
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder;
                picker.FileTypeFilter.Add("*");
                // In a desktop WinUI app the picker must be tied to the owning window handle
                // before it is shown, or showing it fails.
                InitializeWithWindow.Initialize(picker, App.WindowHandle);

                Windows.Storage.StorageFolder folder = await picker.PickSingleFolderAsync();
                // A cancelled picker returns null, and the path is then left unchanged.
                if (folder != null)
                {
                    PathBox.Text = folder.Path;
                }
            }
            catch (Exception ex)
            {
                Log.Write("选择文件夹失败", ex);
                await ShowMessageAsync("无法打开文件夹选择器", ex.Message);
            }
        }

        private async void AutoDetectButton_Click(object sender, RoutedEventArgs e)
        {
            // Detection runs on a thread-pool thread so the UI stays responsive; the code after
            // the await resumes on the UI thread and can touch controls.
            SevenZipInstallation installation = await Task.Run(() => SevenZipLocator.AutoDetect());
            if (installation == null)
            {
                SetBadge(BadgeState.Critical, "未找到", "\uE711");
                DetectBar.Severity = InfoBarSeverity.Warning;
                DetectBar.Title = "自动查找失败";
                DetectBar.Message = "注册表与常见安装目录中都没有找到 7-Zip，请手动指定安装位置。";
                DetectBar.IsOpen = true;
                return;
            }

            // Setting the text raises PathBox_TextChanged, which re-validates the path and may
            // update the badge and the Save button.
            PathBox.Text = installation.Directory;
            DetectBar.Severity = InfoBarSeverity.Success;
            DetectBar.Title = "自动查找成功";
            DetectBar.Message = installation.Directory + " · 来源：" + installation.Source;
            DetectBar.IsOpen = true;
        }

        private async void InstallSevenZipButton_Click(object sender, RoutedEventArgs e)
        {
            // This returns early while a save is in progress, because an install could change the
            // directory the save is writing.
            if (_busy)
            {
                return;
            }

            var dialog = new InstallSevenZipDialog { XamlRoot = this.XamlRoot };
            await dialog.ShowAsync();

            // 安装完成时，直接把新位置带回主窗口的路径框；
            // 用户不需要自己去找安装目录，随后点一次「保存」即可让右键菜单生效。
            if (string.IsNullOrEmpty(dialog.InstalledPath))
            {
                return;
            }

            SevenZipInstallation installation = SevenZipLocator.Validate(dialog.InstalledPath);
            // If the reported install path does not validate, the raw path is still shown, so the
            // badge turns to the invalid state instead of silently keeping the old path.
            PathBox.Text = installation?.Directory ?? dialog.InstalledPath;
            UpdatePathStatus();
            UpdateDirtyState();
            ResultBar.Severity = InfoBarSeverity.Success;
            ResultBar.Title = "7-Zip 安装完成";
            ResultBar.Message = "已安装到 " + PathBox.Text + "。点击右下角「保存」把该路径与菜单选项一起生效。";
            ResultBar.IsOpen = true;
        }

        private async void UpdateSevenZipButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The update check relies on the current install's version, so an invalid path just
            // refreshes the status and stops.
            SevenZipInstallation current = SevenZipLocator.Validate(PathBox.Text);
            if (current == null)
            {
                UpdatePathStatus();
                return;
            }

            UpdateSevenZipButton.IsEnabled = false;
            UpdateSevenZipButton.Content = "检查中…";

            ReleaseCatalogResult catalog;
            try
            {
                catalog = await SevenZipReleaseCatalog.FetchAsync();
            }
            catch (Exception ex)
            {
                Log.Write("检查 7-Zip 更新失败", ex);
                ResultBar.Severity = InfoBarSeverity.Warning;
                ResultBar.Title = "检查更新失败";
                ResultBar.Message = ex.Message;
                ResultBar.IsOpen = true;
                return;
            }
            finally
            {
                UpdateSevenZipButton.Content = "更新 7-Zip";
                UpdateSevenZipButton.IsEnabled = true;
            }

            // The first release in the catalog is taken as the newest. If the list is empty, the
            // catalog's own warning is shown when it has one.
            SevenZipRelease latest = catalog.Releases.FirstOrDefault();
            if (latest == null)
            {
                ResultBar.Severity = InfoBarSeverity.Warning;
                ResultBar.Title = "无法检查更新";
                ResultBar.Message = catalog.Warning ?? "没有获取到可用的 7-Zip 版本列表。";
                ResultBar.IsOpen = true;
                return;
            }

            SevenZipVersion? currentVersion = SevenZipVersion.TryParse(current.Version);
            SevenZipVersion? latestVersion = SevenZipVersion.TryParse(latest.Version);
            // Both versions must parse for the install to count as current. If either fails to
            // parse, the code assumes an update is needed and opens the dialog.
            bool upToDate = currentVersion.HasValue && latestVersion.HasValue &&
                            currentVersion.Value >= latestVersion.Value;

            if (upToDate)
            {
                // The dialog and the result bar both report this case; the bar stays visible after
                // the dialog is closed.
                await ShowMessageAsync("已是最新版本",
                    $"当前安装：7-Zip {current.Version}\n在线最新：7-Zip {latest.Version}\n\n安装位置：{current.Directory}");
                ResultBar.Severity = InfoBarSeverity.Success;
                ResultBar.Title = "已是最新版本";
                ResultBar.Message = $"7-Zip {current.Version}，在线最新为 {latest.Version}。";
                ResultBar.IsOpen = true;
                return;
            }

            Log.Write($"发现 7-Zip 新版本：{current.Version} → {latest.Version}");

            // 复用「下载并安装 7-Zip」对话框：它选中了新版本，
            // 安装时会覆盖到当前目录，菜单注册不需要额外处理。
            var dialog = new InstallSevenZipDialog
            {
                XamlRoot = this.XamlRoot,
                PresetRelease = latest,
                UpdateTargetDirectory = current.Directory
            };
            await dialog.ShowAsync();

            if (string.IsNullOrEmpty(dialog.InstalledPath))
            {
                return;
            }

            // If the updated directory does not validate, the previous installation record is
            // kept, so the path box keeps a known-good directory.
            SevenZipInstallation updated = SevenZipLocator.Validate(dialog.InstalledPath) ?? current;
            PathBox.Text = updated.Directory;
            UpdatePathStatus();
            UpdateDirtyState();
            // The update is awaited here, unlike in the Loaded handler, so the menu status is
            // current before the success message appears.
            await RefreshIntegrationStatusAsync();

            ResultBar.Severity = InfoBarSeverity.Success;
            ResultBar.Title = "7-Zip 已更新";
            // An empty version on the validated install falls back to quoting the catalog's latest
            // version.
            ResultBar.Message = string.IsNullOrEmpty(updated.Version)
                ? $"已更新到在线最新版本 {latest.Version}（{updated.Directory}）。"
                : $"当前版本 {updated.Version}（{updated.Directory}）。";
            ResultBar.IsOpen = true;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            AppSettings wanted = ReadUi();

            // The menus are not touched unless the path validates, so an invalid path leaves both
            // the system and _saved unchanged.
            SevenZipInstallation installation = SevenZipLocator.Validate(wanted.SevenZipPath);
            if (installation == null)
            {
                await ShowMessageAsync("7-Zip 路径无效", @"请选择一个包含 7zG.exe 与 7zFM.exe 的目录，例如 C:\Program Files\7-Zip。");
                return;
            }

            // 统一使用规范化后的路径，避免注册表里出现多余的斜杠或大小写不一致。
            wanted.SevenZipPath = installation.Directory;

            // SetBusy also disables Save and Cancel through UpdateDirtyState, which prevents a
            // second click while this method awaits.
            SetBusy(true, "正在应用设置…");
            var summary = new List<string>();
            bool failed = false;
            string failureDetail = string.Empty;

            try
            {
                // 旧版菜单写 HKCU，普通权限即可。
                if (wanted.EnableLegacyMenu)
                {
                    // The legacy menu is handled first and synchronously. It is removed only if it
                    // is currently registered, so an unchecked box with nothing installed adds no
                    // summary line.
                    LegacyMenuService.Install(installation.Directory);
                    summary.Add("旧版右键菜单已写入（HKCU，无需管理员权限）。");
                }
                else if (LegacyMenuService.IsInstalled())
                {
                    LegacyMenuService.Uninstall();
                    summary.Add("旧版右键菜单已移除。");
                }

                // 新版菜单的状态必须先查清再处理：已安装且仍需要时直接保留。
                SetBusy(true, "正在检查新版菜单扩展…");
                // A null version means the extension is not installed, and the four cases below
                // are chosen from it: install, uninstall, keep, or do nothing when it is neither
                // wanted nor installed.
                string installedModernVersion =
                    await Task.Run(() => ModernMenuService.GetInstalledVersion());

                if (wanted.EnableModernMenu && installedModernVersion == null)
                {
                    SetBusy(true, "正在安装新版菜单扩展（可能需要管理员授权）…");
                    ModernMenuResult result = await ModernMenuService.InstallAsync();
                    summary.Add(result.Message);
                    if (!result.Success)
                    {
                        failed = true;
                        // Flipping the flag before the settings are written means the saved
                        // settings and the checkbox record what is really on the system, not what
                        // was requested.
                        wanted.EnableModernMenu = false;   // 失败则保持关闭，避免状态与实际不符
                        failureDetail = result.Detail ?? result.Message;
                    }
                }
                else if (!wanted.EnableModernMenu && installedModernVersion != null)
                {
                    SetBusy(true, "正在移除新版菜单扩展…");
                    ModernMenuResult result = await ModernMenuService.UninstallAsync();
                    summary.Add(result.Message);
                    if (!result.Success)
                    {
                        failed = true;
                        wanted.EnableModernMenu = true;    // 没移除干净就别假装关掉了
                        failureDetail = result.Detail ?? result.Message;
                    }
                }
                else if (wanted.EnableModernMenu)
                {
                    summary.Add("新版右键菜单扩展已安装（" + installedModernVersion + "）。");
                }

                // _saved only advances when the file write succeeds. Otherwise the controls still
                // differ from _saved, so the page stays dirty and Save stays enabled.
                if (!SettingsStore.Save(wanted))
                {
                    failed = true;
                    summary.Add("设置文件写入失败，请检查磁盘权限。");
                }
                else
                {
                    _saved = wanted.Clone();
                }

                // 以系统最终状态回显界面（失败时菜单开关会被回退到实际值）。
                _suspendTracking = true;
                PathBox.Text = wanted.SevenZipPath;
                ModernMenuCheck.IsChecked = wanted.EnableModernMenu;
                LegacyMenuCheck.IsChecked = wanted.EnableLegacyMenu;
                _suspendTracking = false;

                UpdatePathStatus();
                await RefreshIntegrationStatusAsync();

                ResultBar.Severity = failed ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
                ResultBar.Title = failed ? "部分设置未能应用" : "设置已保存";
                // The detail of a failed menu operation takes priority. A failure that came only
                // from the settings file leaves failureDetail empty, so the joined summary is
                // shown instead.
                ResultBar.Message = failed && !string.IsNullOrWhiteSpace(failureDetail)
                    ? failureDetail
                    : string.Join(" ", summary);
                ResultBar.IsOpen = true;
            }
            catch (Exception ex)
            {
                // An exception leaves _saved untouched and the controls holding the user's edits,
                // so the user can retry the save.
                Log.Write("应用设置失败", ex);
                ResultBar.Severity = InfoBarSeverity.Error;
                ResultBar.Title = "应用设置失败";
                ResultBar.Message = ex.Message;
                ResultBar.IsOpen = true;
            }
            finally
            {
                // Clearing the busy state also reruns UpdateDirtyState, which enables or disables
                // Save against the newly saved snapshot.
                SetBusy(false);
            }
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            SevenZipInstallation detected = await Task.Run(() => SevenZipLocator.AutoDetect());

            _suspendTracking = true;
            // Defaults go into the controls only and are not persisted. If nothing is detected the
            // path becomes empty and the badge shows the unspecified state.
            PathBox.Text = detected?.Directory ?? string.Empty;
            ModernMenuCheck.IsChecked = false;
            LegacyMenuCheck.IsChecked = true;
            _suspendTracking = false;

            UpdatePathStatus();
            UpdateDirtyState();

            ResultBar.Severity = InfoBarSeverity.Informational;
            ResultBar.Title = "已恢复默认值";
            ResultBar.Message = "旧版菜单开启、新版菜单关闭、路径使用自动查找结果。点击「保存」后生效。";
            ResultBar.IsOpen = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // LoadState may open its own pending-changes prompt on ResultBar; the lines below
            // replace that message with the discard notice.
            LoadState();
            _ = RefreshIntegrationStatusAsync();
            ResultBar.Severity = InfoBarSeverity.Informational;
            ResultBar.Title = "已放弃更改";
            ResultBar.Message = "界面已恢复为上次保存的设置。";
            ResultBar.IsOpen = true;
        }

        private void OpenLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logFile = Log.LogFile;
                // explorer.exe with /select opens the log's folder with the file highlighted; the
                // path is quoted in case it contains spaces.
                if (File.Exists(logFile))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + logFile + "\"")
                    {
                        UseShellExecute = true
                    });
                }
                else
                {
                    // If there is no log file yet, the data directory is created first so Explorer
                    // has an existing folder to open.
                    Directory.CreateDirectory(SettingsStore.DataDirectory);
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + SettingsStore.DataDirectory + "\"")
                    {
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only, with no dialog shown.
                Log.Write("打开日志失败", ex);
            }
        }

        #endregion

        #region 菜单状态

        /// <summary>刷新两个菜单开关旁边的「当前状态」。</summary>
        private async Task RefreshIntegrationStatusAsync()
        {
            // The hint also sets whether the modern checkbox is enabled, based on system support.
            UpdateModernMenuHint();

            // The legacy check is synchronous; only the modern query is moved off the UI thread
            // below.
            bool legacy = LegacyMenuService.IsInstalled();
            ApplyStatusText(LegacyStatusText, legacy, legacy ? "已注册" : "未注册");

            if (!ModernMenuService.IsSupported)
            {
                ApplyStatusText(ModernStatusText, false, "系统不支持");
                return;
            }

            // A null ok value shows the neutral colour while the query runs.
            ApplyStatusText(ModernStatusText, null, "检查中…");
            string version = null;
            try
            {
                version = await Task.Run(() => ModernMenuService.GetInstalledVersion());
            }
            catch (Exception ex)
            {
                // A failed query leaves version null, so it shows as not installed rather than as
                // an error.
                Log.Write("查询新版菜单状态失败", ex);
            }
            ApplyStatusText(ModernStatusText, version != null,
                version == null ? "未安装" : "已安装 " + version);
        }

        /// <summary>说明当前系统对新版菜单的支持情况。</summary>
        private void UpdateModernMenuHint()
        {
            if (!ModernMenuService.IsSupported)
            {
                ModernMenuHint.Text = "当前系统不是 Windows 11，新版右键菜单不可用。";
                ModernMenuCheck.IsEnabled = false;
                return;
            }

            ModernMenuCheck.IsEnabled = true;
            List<string> parts = new List<string>
            {
                "在 Windows 11 紧凑菜单中直接显示 7-Zip 条目。"
            };

            // The hint sentences are concatenated with no separator, so each one ends in its own
            // full-width punctuation.
            if (!ModernMenuService.HasPackagingTools)
            {
                parts.Add("启用前需要先安装 Windows SDK（提供 MakeAppx / SignTool）。");
            }
            parts.Add(ModernMenuService.IsUserAdministrator
                ? "保存时会弹出 UAC 授权。"
                : "当前账户不是管理员：授权时要输入管理员账户密码，而扩展会注册到那个管理员账户，本账户多半看不到。这种情况建议改用旧版菜单。");

            ModernMenuHint.Text = string.Concat(parts);
        }

        private static void ApplyStatusText(TextBlock target, bool? ok, string text)
        {
            target.Text = text;
            // Three states: true uses the success colour, false the tertiary text colour, and null
            // (pending) the secondary text colour.
            string brushKey = ok.HasValue
                ? (ok.Value ? "SystemFillColorSuccessBrush" : "TextFillColorTertiaryBrush")
                : "TextFillColorSecondaryBrush";
            target.Foreground = ResourceBrush(brushKey);
        }

        #endregion

        #region 辅助方法

        private void SetBusy(bool busy, string message = "正在应用设置…")
        {
            _busy = busy;
            BusyText.Text = message;
            BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ResetButton.IsEnabled = !busy;
            PathBox.IsEnabled = !busy;
            // Unsupported systems keep the modern checkbox disabled even after busy is cleared,
            // matching UpdateModernMenuHint.
            ModernMenuCheck.IsEnabled = !busy && ModernMenuService.IsSupported;
            LegacyMenuCheck.IsEnabled = !busy;
            InstallSevenZipButton.IsEnabled = !busy;
            UpdateSevenZipButton.IsEnabled = !busy;
            // This keeps Save and Cancel in step with _busy, since UpdateDirtyState combines the
            // dirty check with !_busy.
            UpdateDirtyState();
        }

        private async Task ShowMessageAsync(string title, string content)
        {
            // A WinUI 3 ContentDialog must have its XamlRoot set to the page's root before
            // ShowAsync, or it cannot be shown.
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "知道了",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        #endregion

        /// <summary>
        /// These are the badge states chosen by UpdatePathStatus and AutoDetectButton_Click;
        /// SetBadge maps each one to a brush pair.
        /// </summary>
        private enum BadgeState
        {
            Neutral,
            Success,
            Critical
        }
    }
}
