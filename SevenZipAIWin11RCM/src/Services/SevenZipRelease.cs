/*
 * Describes a 7-Zip release and its Windows .exe installer assets, picks the asset that matches
 * the OS architecture, and formats sizes and labels for display. SevenZipVersion parses the first
 * "number.number" in a string into a comparable pair, so installed and released versions can be
 * ordered. FormatSize is also used by the download progress text in the installer file.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SevenZipAIWin11RCM.Services;

/// <summary>7-Zip 最新发布的一个 Windows 安装包资产。</summary>
/// <param name="Name">安装包文件名，如 7z2408-x64.exe。</param>
/// <param name="Url">下载直链。</param>
/// <param name="Size">文件字节数（未知时为 0）。</param>
public sealed record SevenZipAsset(string Name, string Url, long Size)
{
    public string SizeText => Size > 0 ? FormatSize(Size) : "大小未知";

    /// <summary>
    /// The thresholds are binary: 500 gives "500 B", 1536 gives "1.5 KB", and 1,048,576 gives "1.0
    /// MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 => $"{bytes / 1024d / 1024:0.0} MB",
        >= 1024 => $"{bytes / 1024d:0.0} KB",
        _ => $"{bytes} B"
    };
}

/// <summary>7-Zip 发布版本及其可下载的 Windows 安装包。</summary>
/// <param name="Version">版本号文本，如 "25.00"。</param>
/// <param name="PublishedAt">发布时间。</param>
/// <param name="Assets">可下载的 .exe 安装包。</param>
public sealed record SevenZipRelease(string Version, DateTimeOffset? PublishedAt, IReadOnlyList<SevenZipAsset> Assets)
{
    /// <summary>识别 7-Zip Windows 安装包文件名（仅 .exe：7z&lt;版本号&gt;[-x64|-arm64|-arm].exe）。</summary>
    public static bool IsWindowsInstaller(string name)
        => AssetNamePattern.IsMatch(name);

    /// <summary>挑出当前系统架构对应的安装包；找不到时退回 32 位包或第一个包。</summary>
    public SevenZipAsset? PickForCurrentArchitecture()
    {
        // This uses the OS architecture, not the process architecture. X86 and 32-bit ARM get no
        // suffix and go straight to the fallback.
        string? suffix = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "-x64.exe",
            Architecture.Arm64 => "-arm64.exe",
            _ => null
        };

        if (suffix is not null)
        {
            var exact = Assets.FirstOrDefault(a => a.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            // Otherwise the fallback skips names containing -x64 or -arm (which also covers
            // -arm64) and takes the first remaining asset. Failing that, it takes the first asset
            // of any kind; the result is null only when Assets is empty.
            if (exact is not null) return exact;
        }

        // 兜底：优先普通 32 位包（在 x64 系统上也能安装，走 WOW64）
        return Assets.FirstOrDefault(a => !a.Name.Contains("-x64", StringComparison.OrdinalIgnoreCase)
                                          && !a.Name.Contains("-arm", StringComparison.OrdinalIgnoreCase))
               ?? Assets.FirstOrDefault();
    }

    public string DisplayName
    {
        get
        {
            var date = PublishedAt is { } published ? $"（{published:yyyy-MM-dd}）" : string.Empty;
            var pick = PickForCurrentArchitecture();
            // The lifted comparison is false when pick is null, so no size is shown.
            string size = pick?.Size > 0 ? " · " + SevenZipAsset.FormatSize(pick.Size) : string.Empty;
            // 标出所选的是哪个架构的包
            string arch = pick is null ? string.Empty : " · " + DescribeArchitecture(pick.Name);
            // For example, version "25.01" with a 1,600,000-byte x64 asset and no date gives
            // "7-Zip 25.01 · 64 位 · 1.5 MB".
            return $"7-Zip {Version}{date}{arch}{size}";
        }
    }

    private static string DescribeArchitecture(string assetName)
    {
        // The -arm64 check runs first, so any other name is labeled by whether it contains -x64.
        if (assetName.Contains("-arm64", StringComparison.OrdinalIgnoreCase)) return "ARM64";
        return assetName.Contains("-x64", StringComparison.OrdinalIgnoreCase) ? "64 位" : "32 位";
    }

    /// <summary>
    /// The pattern is anchored: "7z2408-x64.exe" matches, but "7z2408-x64.msi" and
    /// "7z2408-extra.exe" do not.
    /// </summary>
    private static readonly Regex AssetNamePattern = new(@"^7z\d+(-x64|-arm64|-arm)?\.exe$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

/// <summary>可比较的 7-Zip 版本号（主版本.次版本），如 7zFM.exe 的 "24.08" 或发布标签 "25.01"。</summary>
public readonly record struct SevenZipVersion(int Major, int Minor) : IComparable<SevenZipVersion>
{
    /// <summary>解析文本中的第一个「数字.数字」；无法解析时返回 null。</summary>
    public static SevenZipVersion? TryParse(string? text)
    {
        // Null is matched as an empty string, so it yields no match and returns null.
        var match = VersionPattern.Match(text ?? string.Empty);
        // int.TryParse also returns null when a digit run is too large for an int.
        return match.Success
               && int.TryParse(match.Groups[1].Value, out var major)
               && int.TryParse(match.Groups[2].Value, out var minor)
            ? new SevenZipVersion(major, minor)
            : null;
    }

    /// <summary>
    /// Parts compare as numbers, so "24.10" gives Minor 10 and ranks above "24.9" with Minor 9.
    /// </summary>
    public int CompareTo(SevenZipVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    public static bool operator >=(SevenZipVersion left, SevenZipVersion right) => left.CompareTo(right) >= 0;

    public static bool operator <=(SevenZipVersion left, SevenZipVersion right) => left.CompareTo(right) <= 0;

    /// <summary>
    /// Only the first match counts: "7-Zip 24.08 (x64)" gives 24 and 8, and "1.2.3" gives 1 and 2.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"(\d+)\.(\d+)", RegexOptions.Compiled);
}
