/*
 * Round-trips AppSettings through SettingsStore: Save must return true and stamp LastSavedAt, and
 * Load must give back equal content and the same timestamp. A settings.json that is not valid JSON
 * must load as the defaults and leave a 读取设置失败 entry in the log file.
 */
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new AppSettings { SevenZipPath = @"C:\7-Zip", EnableModernMenu = true, EnableLegacyMenu = false };

        Assert.True(SettingsStore.Save(settings));

        Assert.NotNull(settings.LastSavedAt);
        var loaded = SettingsStore.Load();
        Assert.True(loaded.ContentEquals(settings));
        Assert.Equal(settings.LastSavedAt, loaded.LastSavedAt);
    }

    [Fact]
    public void AnUnreadableFileGivesDefaultsAndIsLogged()
    {
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        File.WriteAllText(Path.Combine(SettingsStore.DataDirectory, "settings.json"), "{ not json");

        var loaded = SettingsStore.Load();

        Assert.True(loaded.ContentEquals(AppSettings.CreateDefault()));
        Assert.Contains("读取设置失败", File.ReadAllText(Log.LogFile));
    }
}
