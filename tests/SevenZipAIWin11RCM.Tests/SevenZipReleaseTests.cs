/*
 * Checks that SevenZipVersion compares numerically and gives null for text or null. Also checks
 * that the release catalog, fetched from a loopback server, keeps Windows installers newest first
 * and turns an HTTP refusal into a warning with an empty list.
 */
using System.Net;
using System.Text;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class SevenZipReleaseTests
{
    [Fact]
    public void VersionsCompareNumerically()
    {
        // As numbers, 10 > 9, so 24.10 is the newer version.
        Assert.True(SevenZipVersion.TryParse("24.10") >= SevenZipVersion.TryParse("24.09"));
        Assert.False(SevenZipVersion.TryParse("23.01") >= SevenZipVersion.TryParse("24.08"));
        // The leading zero in 08 and the extra .0.0 parts do not change the value.
        Assert.Equal(SevenZipVersion.TryParse("24.08"), SevenZipVersion.TryParse("24.8.0.0"));
        Assert.Null(SevenZipVersion.TryParse("beta"));
        Assert.Null(SevenZipVersion.TryParse(null));
    }

    [Fact]
    public async Task CatalogKeepsWindowsInstallersNewestFirst()
    {
        const string json = """
            [
              { "tag_name": "24.09", "published_at": "2024-11-29T10:00:00Z", "assets": [
                  { "name": "7z2409-x64.exe", "browser_download_url": "https://example.invalid/7z2409-x64.exe", "size": 1600000 } ] },
              { "tag_name": "25.01", "published_at": "2025-08-03T10:00:00Z", "assets": [
                  { "name": "7z2501-src.7z", "browser_download_url": "https://example.invalid/7z2501-src.7z", "size": 1 },
                  { "name": "7z2501-linux-x64.tar.xz", "browser_download_url": "https://example.invalid/l.tar.xz", "size": 1 },
                  { "name": "7z2501-arm64.exe", "browser_download_url": "https://example.invalid/7z2501-arm64.exe", "size": 1500000 },
                  { "name": "7z2501.exe", "browser_download_url": "https://example.invalid/7z2501.exe", "size": 1300000 } ] },
              { "tag_name": "25.00-src", "published_at": "2025-09-01T10:00:00Z", "assets": [
                  { "name": "7z2500-src.tar.xz", "browser_download_url": "https://example.invalid/s.tar.xz", "size": 1 } ] }
            ]
            """;
        using var server = new LocalServer(HttpStatusCode.OK, Encoding.UTF8.GetBytes(json));
        // ApiUrl is static, so each catalog test points it at its own server; tests in this run
        // never run in parallel.
        SevenZipReleaseCatalog.ApiUrl = server.Url;

        var result = await SevenZipReleaseCatalog.FetchAsync();

        Assert.Null(result.Warning);
        // 24.09 comes first in the JSON but last here, and the 25.00-src release, which holds only
        // a source archive, is left out.
        Assert.Equal(["25.01", "24.09"], result.Releases.Select(r => r.Version));
        // Of the four 25.01 assets, only the two .exe files remain, in JSON order; the source
        // archive and the Linux tarball are dropped.
        Assert.Equal(["7z2501-arm64.exe", "7z2501.exe"], result.Releases[0].Assets.Select(a => a.Name));
    }

    [Fact]
    public async Task CatalogRefusalGivesAWarningAndNoReleases()
    {
        using var server = new LocalServer(HttpStatusCode.Forbidden, Encoding.UTF8.GetBytes("""{"message":"rate limit"}"""));
        SevenZipReleaseCatalog.ApiUrl = server.Url;

        var result = await SevenZipReleaseCatalog.FetchAsync();

        Assert.Empty(result.Releases);
        // A 403 answer ends up as a warning carrying the status code rather than as an exception.
        Assert.Contains("403", result.Warning);
    }
}
