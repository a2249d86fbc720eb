/*
 * Downloads a 7-Zip installer asset into a local cache folder, runs it silently with an elevation
 * request, and then confirms the install by checking the target folder with
 * SevenZipLocator.Validate. Callers are expected to use ResolveTargetDirectory to pick the folder,
 * DownloadAsync to get a local file path, and then InstallAsync with both. DownloadAsync writes to
 * a ".part" file and renames it only after the whole stream has been read, so the final name never
 * holds a partial download. The records at the end carry the detected installation, the install
 * outcome and the progress snapshots reported during download.
 */
using System.Diagnostics;

namespace SevenZipAIWin11RCM.Services;

/// <summary>
/// 下载 7-Zip 安装包并在静默模式下安装：7-Zip 官方安装程序支持 /S（静默）与 /D=<目录>（安装目录）。
/// 安装过程会弹出 UAC 管理员授权（默认安装目录在 Program Files 下需要管理员权限）。
/// </summary>
public static class SevenZipInstaller
{
    /// <summary>安装包下载目录（数据目录下的 downloads）。</summary>
    public static string DownloadDirectory => Path.Combine(SettingsStore.DataDirectory, "downloads");

    /// <summary>默认安装根目录（Program Files）。</summary>
    public static string DefaultInstallRoot => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>
    /// 7-Zip 始终装到用户所选父目录下的 7-Zip 子目录（若所选目录本身就是 7-Zip/7zip 则直接用）。
    /// </summary>
    public static string ResolveTargetDirectory(string pickedDirectory)
    {
        // Whitespace and surrounding quotes are removed first. An empty result falls back to
        // Program Files\7-Zip, because Path.GetFullPath would throw on an empty string.
        string trimmed = pickedDirectory.Trim().Trim('"');
        if (trimmed.Length == 0) return Path.Combine(DefaultInstallRoot, "7-Zip");
        string full = Path.GetFullPath(trimmed);
        // Dropping the trailing separator makes GetFileName return the last folder name. For
        // example, "D:\Tools\7zip\" gives the leaf "7zip" and is used as is, while "D:\Tools"
        // becomes "D:\Tools\7-Zip".
        full = Path.TrimEndingDirectorySeparator(full);
        string leaf = Path.GetFileName(full);
        return string.Equals(leaf, "7-Zip", StringComparison.OrdinalIgnoreCase)
               || string.Equals(leaf, "7zip", StringComparison.OrdinalIgnoreCase)
            ? full
            : Path.Combine(full, "7-Zip");
    }

    /// <summary>下载安装包到本地缓存目录，分块写入并按 ~7fps 上报进度。</summary>
    public static async Task<string> DownloadAsync(SevenZipAsset asset, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(DownloadDirectory);
        // The asset name is the cache file name, so downloading the same asset again replaces the
        // earlier copy.
        string targetPath = Path.Combine(DownloadDirectory, asset.Name);
        string temporaryPath = targetPath + ".part";

        using HttpResponseMessage response = await SevenZipReleaseCatalog.SharedClient
            .GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws here, before the ".part" file exists, so nothing needs
        // cleaning up.
        response.EnsureSuccessStatusCode();

        // The header length falls back to the catalog size. When both are unknown, total is 0,
        // which disables the completion-triggered report and makes Percent stay at 0.
        long total = response.Content.Headers.ContentLength ?? asset.Size;
        try
        {
            // Both streams are disposed before the rename below, so the file handle is released
            // before File.Move runs.
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (FileStream destination = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                byte[] buffer = new byte[81920];
                long received = 0;
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Starting at -1 makes the first chunk report at once, because elapsed minus -1 is
                // always at least 0.15.
                double lastReportSeconds = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    double elapsed = stopwatch.Elapsed.TotalSeconds;
                    // Reports go out at most about every 0.15 s, plus once when received reaches a
                    // known total. Speed is the average since start: 3 MB after 1.5 s gives 2
                    // MB/s.
                    if (elapsed - lastReportSeconds >= 0.15 || (total > 0 && received >= total))
                    {
                        lastReportSeconds = elapsed;
                        progress?.Report(new DownloadProgress(received, total, elapsed > 0 ? received / elapsed : 0));
                    }
                }
                // The final report uses received as the total when the size was unknown, so
                // Percent reads 100. For example, total 0 and received 1,500,000 gives
                // 1,500,000/1,500,000.
                progress?.Report(new DownloadProgress(received, total > 0 ? total : received, 0));
            }
        }
        catch
        {
            // 取消或读取中断时删除未下完的临时文件
            File.Delete(temporaryPath);
            // The bare throw keeps the original exception, so a cancellation still reaches the
            // caller as OperationCanceledException.
            throw;
        }

        // File.Move without overwrite throws if the target exists, so an older cached file is
        // deleted first.
        if (File.Exists(targetPath)) File.Delete(targetPath);
        File.Move(temporaryPath, targetPath);
        Log.Write($"已下载 7-Zip 安装包：{targetPath}");
        return targetPath;
    }

    /// <summary>
    /// 以静默参数运行 .exe 安装器，退出后在目标目录中确认安装结果。
    /// </summary>
    public static async Task<SevenZipInstallResult> InstallAsync(string installerPath, string targetDirectory, CancellationToken cancellationToken)
    {
        // A missing file is reported as a failed result rather than thrown.
        if (!File.Exists(installerPath)) return new SevenZipInstallResult(false, "安装包不存在，请重新下载。", null);

        // Shell execute is required for the runas verb to trigger elevation. The installer
        // receives /S and the target folder through /D=.
        ProcessStartInfo startInfo = new(installerPath)
        {
            Arguments = $"/S /D={targetDirectory}",
            UseShellExecute = true,
            Verb = "runas" // 请求 UAC 管理员提升
        };

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is ERROR_CANCELLED, which is raised when the user declines the UAC
            // prompt.
            return new SevenZipInstallResult(false, "已取消管理员授权，安装未开始。", null);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("启动 7-Zip 安装程序失败", ex);
            return new SevenZipInstallResult(false, $"无法启动安装程序：{ex.Message}", null);
        }
        // With shell execute, Process.Start can return null when no new process handle is
        // obtained.
        if (process is null) return new SevenZipInstallResult(false, "无法启动安装程序。", null);

        using (process)
        {
            // 安装程序若卡死，WaitForExit 会无限等；设一个宽裕的超时保护
            Task exitTask = process.WaitForExitAsync(cancellationToken);
            // The timeout shares the cancellation token, so cancelling ends both waits.
            Task timeoutTask = Task.Delay(InstallTimeout, cancellationToken);
            // If the timeout wins, the installer keeps running; disposing the Process object only
            // releases the handle.
            Task finished = await Task.WhenAny(exitTask, timeoutTask).ConfigureAwait(false);
            // 取消时两个任务都会结束，先按取消处理，不报告为超时
            cancellationToken.ThrowIfCancellationRequested();
            if (finished != exitTask)
                return new SevenZipInstallResult(false, $"安装超时（超过 {(int)InstallTimeout.TotalMinutes} 分钟），请手动确认安装状态。", null);
        }

        // 安装程序退出后文件可能稍晚落盘，短暂重试几次
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // Validate requires both 7zG.exe and 7zFM.exe in the target folder. Up to 10 checks
            // run 300 ms apart.
            SevenZipInstallation? installation = SevenZipLocator.Validate(targetDirectory);
            if (installation is not null)
            {
                Log.Write($"7-Zip 安装完成：{installation.Directory}（{installation.Version}）");
                string message = string.IsNullOrEmpty(installation.Version)
                    ? $"7-Zip 已安装到 {installation.Directory}。"
                    : $"7-Zip {installation.Version} 已安装到 {installation.Directory}。";
                return new SevenZipInstallResult(true, message, installation.Directory);
            }
            // The delay also follows the last failed check, so the failure result arrives after
            // roughly 3 s.
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
        }

        return new SevenZipInstallResult(false, $"安装程序已退出，但在 {targetDirectory} 中没有找到 7zG.exe / 7zFM.exe，请检查是否有安全软件拦截。", null);
    }

    /// <summary>
    /// The same five-minute value drives both the delay and the minutes shown in the timeout
    /// message.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);
}

/// <summary>已检测到的 7-Zip 安装。</summary>
/// <param name="Directory">安装目录（含 7zG.exe / 7zFM.exe）。</param>
/// <param name="Version">版本号文本（可能为空）。</param>
/// <param name="Source">发现来源的简短说明，如「注册表」。</param>
public sealed record SevenZipInstallation(string Directory, string Version, string Source)
{
    public string SevenZipGuiPath => Path.Combine(Directory, "7zG.exe");
    public string SevenZipFileManagerPath => Path.Combine(Directory, "7zFM.exe");
    /// <summary>
    /// The version is omitted when it is empty, leaving just the directory.
    /// </summary>
    public string Summary => string.IsNullOrEmpty(Version) ? Directory : $"{Directory}（7-Zip {Version}）";
}

/// <summary>安装结果。</summary>
/// <param name="Directory">安装成功时的 7-Zip 目录。</param>
public sealed record SevenZipInstallResult(bool Success, string Message, string? Directory);

/// <summary>下载进度。</summary>
/// <param name="Received">已下载字节数。</param>
/// <param name="Total">总字节数（未知时为 0）。</param>
/// <param name="BytesPerSecond">平均速度（未知时为 0）。</param>
public sealed record DownloadProgress(long Received, long Total, double BytesPerSecond)
{
    /// <summary>0–100 的百分比，供进度条使用。</summary>
    public double Percent => Total > 0 ? Math.Clamp(Received * 100d / Total, 0, 100) : 0;

    /// <summary>
    /// For example, received 1,572,864, total 3,145,728 and 524,288 B/s read "1.5 MB / 3.0 MB ·
    /// 512.0 KB/s". The speed part is dropped when it is 0.
    /// </summary>
    public string DetailText
    {
        get
        {
            var text = Total > 0
                ? $"{SevenZipAsset.FormatSize(Received)} / {SevenZipAsset.FormatSize(Total)}"
                : SevenZipAsset.FormatSize(Received);
            return BytesPerSecond > 0 ? $"{text} · {SevenZipAsset.FormatSize((long)BytesPerSecond)}/s" : text;
        }
    }
}
