/*
 * Downloads a random 300,000-byte body from a loopback server and checks the saved file, its place
 * in the data directory's downloads folder, that no .part file is left and the final progress
 * report. Also checks when ResolveTargetDirectory appends a 7-Zip subfolder.
 */
using System.Net;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class SevenZipInstallerTests
{
    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public readonly List<DownloadProgress> Reports = [];

        public void Report(DownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task DownloadWritesTheInstallerAndReportsProgress()
    {
        var body = new byte[300_000];
        Random.Shared.NextBytes(body);
        using var server = new LocalServer(HttpStatusCode.OK, body);
        var progress = new Recorder();

        var path = await SevenZipInstaller.DownloadAsync(new SevenZipAsset("7z2501-x64.exe", server.Url, 0), progress, CancellationToken.None);

        Assert.Equal(Path.Combine(SettingsStore.DataDirectory, "downloads", "7z2501-x64.exe"), path);
        Assert.Equal(body, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
        Assert.Equal(100, progress.Reports[^1].Percent);
        // 300,000 / 1024 = 292.97, shown with one decimal as 293.0 KB for both done and total.
        Assert.Equal("293.0 KB / 293.0 KB", progress.Reports[^1].DetailText);
    }

    [Fact]
    public void TargetDirectoryGetsASevenZipSubfolderUnlessPicked()
    {
        var root = Path.GetTempPath();

        Assert.Equal(Path.Combine(root, "Tools", "7-Zip"), SevenZipInstaller.ResolveTargetDirectory(Path.Combine(root, "Tools")));
        // A folder named 7zip is returned unchanged, with no 7-Zip level added under it.
        Assert.Equal(Path.Combine(root, "7zip"), SevenZipInstaller.ResolveTargetDirectory(Path.Combine(root, "7zip")));
    }
}
