using System.Net.Http.Headers;
using System.Text.Json;

namespace SevenZipAIWin11RCM.Services;

/// <summary>版本列表读取结果。</summary>
/// <param name="Releases">新版本在前；读取失败时为空。</param>
/// <param name="Warning">给用户看的提示（可能为空）。</param>
public sealed record ReleaseCatalogResult(IReadOnlyList<SevenZipRelease> Releases, string? Warning);

/// <summary>
/// 从 7-Zip 官方 GitHub Release（ip7z/7zip）读取可下载的 Windows 安装包列表。
/// </summary>
public static class SevenZipReleaseCatalog
{
    /// <summary>GitHub 要求请求带 User-Agent；下载安装包也共用这个客户端。</summary>
    public static HttpClient SharedClient { get; } = CreateClient();

    /// <summary>GitHub Releases API 地址。</summary>
    public static string ApiUrl { get; set; } = "https://api.github.com/repos/ip7z/7zip/releases";

    /// <summary>在线列表不可用时使用的内置版本。</summary>
    public static IReadOnlyList<SevenZipRelease> BuiltInReleases { get; } =
    [
        BuiltIn("25.01", new DateTimeOffset(2025, 8, 3, 0, 0, 0, TimeSpan.Zero)),
        BuiltIn("24.09", new DateTimeOffset(2024, 11, 29, 0, 0, 0, TimeSpan.Zero)),
        BuiltIn("24.08", new DateTimeOffset(2024, 8, 11, 0, 0, 0, TimeSpan.Zero)),
    ];

    /// <summary>
    /// 读取在线版本列表。服务器返回错误（例如触发频率限制）时返回空列表和提示；网络异常直接抛出，由调用方处理。
    /// </summary>
    public static async Task<ReleaseCatalogResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        // Only HTTP error statuses become a warning result. Connection failures and cancellation
        // throw from here to the caller.
        using var response = await SharedClient.GetAsync(ApiUrl, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            Log.Write($"读取 7-Zip 版本列表失败：HTTP {(int)response.StatusCode}");
            return new ReleaseCatalogResult([], $"GitHub 暂时无法返回版本列表（HTTP {(int)response.StatusCode}），请稍后再试。");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Invalid JSON, a root that is not an array, or a release missing assets, name,
        // browser_download_url, size or tag_name throws here instead of being skipped.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        var releases = new List<SevenZipRelease>();
        foreach (var release in document.RootElement.EnumerateArray())
        {
            var assets = release.GetProperty("assets").EnumerateArray()
                .Select(a => new SevenZipAsset(
                    a.GetProperty("name").GetString() ?? string.Empty,
                    a.GetProperty("browser_download_url").GetString() ?? string.Empty,
                    a.GetProperty("size").GetInt64()))
                .Where(a => SevenZipRelease.IsWindowsInstaller(a.Name))
                .ToList();
            // Releases without a Windows installer (source-only uploads) are left out.
            if (assets.Count == 0) continue;

            // A missing or non-string published_at, such as JSON null, gives a null date instead
            // of throwing.
            DateTimeOffset? published = release.TryGetProperty("published_at", out var date) && date.ValueKind == JsonValueKind.String
                ? date.GetDateTimeOffset()
                : null;
            releases.Add(new SevenZipRelease(release.GetProperty("tag_name").GetString() ?? string.Empty, published, assets));
        }

        // In descending order, nullable ordering puts null dates last, so a dated release always
        // comes before an undated one. Callers take the first entry as the latest.
        return new ReleaseCatalogResult(releases.OrderByDescending(r => r.PublishedAt).ToList(), null);
    }

    /// <summary>安装包按 7-Zip 的命名规则：版本 25.01 对应 7z2501-x64.exe、7z2501-arm64.exe、7z2501.exe。</summary>
    private static SevenZipRelease BuiltIn(string version, DateTimeOffset published)
    {
        // For example, "25.01" becomes "7z2501", which gives 7z2501-x64.exe, 7z2501-arm64.exe and
        // 7z2501.exe. Size 0 marks the size as unknown.
        var prefix = "7z" + version.Replace(".", string.Empty);
        var assets = new[] { "-x64.exe", "-arm64.exe", ".exe" }
            .Select(suffix => new SevenZipAsset(prefix + suffix,
                $"https://github.com/ip7z/7zip/releases/download/{version}/{prefix}{suffix}", 0))
            .ToList();
        return new SevenZipRelease(version, published, assets);
    }

    private static HttpClient CreateClient()
    {
        // One client serves the whole process, so these default headers apply to every request
        // made through SharedClient.
        var client = new HttpClient();
        // ProductInfoHeaderValue throws if AppInfo.Version is not a valid header token, and the
        // whole class then fails to initialize.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("7zAIWin11RCM", AppInfo.Version));
        return client;
    }
}
