/*
 * Holds the chosen 7-Zip path and the two menu toggles. Clone gives a separate copy. ContentEquals
 * compares only the user-chosen fields, so a different save time alone does not count as a change.
 */
namespace SevenZipAIWin11RCM.Services;

/// <summary>应用本地配置。只保存用户显式选择和界面状态，不包含密钥或扫描结果。</summary>
public sealed class AppSettings
{
    public string? SevenZipPath { get; set; }

    public bool EnableModernMenu { get; set; }

    public bool EnableLegacyMenu { get; set; } = true;

    public DateTimeOffset? LastSavedAt { get; set; }

    public AppSettings Clone() => new()
    {
        SevenZipPath = SevenZipPath,
        EnableModernMenu = EnableModernMenu,
        EnableLegacyMenu = EnableLegacyMenu,
        LastSavedAt = LastSavedAt,
    };

    public static AppSettings CreateDefault() => new();

    public bool ContentEquals(AppSettings? other) =>
        other is not null &&
        string.Equals(NormalizePath(SevenZipPath), NormalizePath(other.SevenZipPath), StringComparison.OrdinalIgnoreCase) &&
        EnableModernMenu == other.EnableModernMenu &&
        EnableLegacyMenu == other.EnableLegacyMenu;

    /// <summary>
    /// Null or blank paths become empty. Other paths lose surrounding spaces and trailing slashes,
    /// so " C:\7-Zip\ " and "c:\7-zip" compare equal under the case-insensitive check.
    /// </summary>
    private static string NormalizePath(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().TrimEnd('\\', '/');
}
