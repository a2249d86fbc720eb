using System.Text.Json;

namespace SevenZipAIWin11RCM.Services;

/// <summary>设置文件读写。设置、日志和下载的安装包都放在 %LocalAppData%\7zAIWin11RCM 下。</summary>
public static class SettingsStore
{
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7zAIWin11RCM");

    private static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    /// <summary>读取设置；文件不存在或无法读取时返回默认值。</summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return AppSettings.CreateDefault();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? AppSettings.CreateDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write("读取设置失败，使用默认设置", ex);
            return AppSettings.CreateDefault();
        }
    }

    /// <summary>写入设置并记录保存时间；写入失败时返回 false。</summary>
    public static bool Save(AppSettings settings)
    {
        try
        {
            settings.LastSavedAt = DateTimeOffset.Now;
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("保存设置失败", ex);
            return false;
        }
    }
}
