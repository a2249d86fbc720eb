/*
 * Runs where Windows 11 is not detected: install and uninstall both fail, install's message names
 * Windows 11, no package folder appears in the data directory and no version is reported.
 * Diagnose's lines are joined and searched for the unsupported notice, the missing shell-extension
 * DLL and the not-installed version.
 */
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class ModernMenuServiceTests
{
    [Fact]
    public async Task OffWindows11NothingIsInstalledOrStarted()
    {
        var install = await ModernMenuService.InstallAsync();
        var uninstall = await ModernMenuService.UninstallAsync();

        Assert.False(install.Success);
        Assert.Contains("Windows 11", install.Message);
        Assert.False(uninstall.Success);
        Assert.False(Directory.Exists(Path.Combine(SettingsStore.DataDirectory, "package")));
        Assert.Null(ModernMenuService.GetInstalledVersion());
    }

    [Fact]
    public void DiagnoseReportsSupportAndTheComHost()
    {
        var report = string.Join("\n", ModernMenuService.Diagnose());

        Assert.Contains("不支持新版右键菜单", report);
        Assert.Contains($"壳扩展：{LegacyMenuService.HandlerDllPath}（缺失）", report);
        Assert.Contains("已安装版本：未安装", report);
    }
}
