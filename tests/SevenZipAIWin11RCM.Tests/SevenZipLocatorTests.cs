/*
 * Checks that SevenZipLocator accepts a folder only when both 7zG.exe and 7zFM.exe are in it, and
 * that AutoDetect reads the 7-Zip registry key and reports 注册表 as the source.
 */
using Microsoft.Win32;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class SevenZipLocatorTests
{
    [Fact]
    public void ValidateNeedsBothExecutablesAndAcceptsAnExePath()
    {
        var dir = TestEnvironment.MakeSevenZipFolder();

        // Surrounding spaces, quotes and a trailing separator are stripped, so the result is the
        // bare folder.
        Assert.Equal(dir, SevenZipLocator.Validate($" \"{dir}{Path.DirectorySeparatorChar}\" ")!.Directory);
        Assert.Equal(dir, SevenZipLocator.Validate(Path.Combine(dir, "7zFM.exe"))!.Directory);

        File.Delete(Path.Combine(dir, "7zFM.exe"));
        Assert.Null(SevenZipLocator.Validate(dir));
        Assert.Null(SevenZipLocator.Validate("  "));
    }

    [Fact]
    public void AutoDetectSkipsInvalidRegistryPathsAndReportsTheSource()
    {
        var dir = TestEnvironment.MakeSevenZipFolder();
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\7-Zip", true))
        {
            // Path64 names a folder that does not exist, so getting dir back shows that value was
            // skipped and Path was used.
            key.SetValue("Path64", Path.Combine(dir, "missing"), RegistryValueKind.String);
            key.SetValue("Path", dir, RegistryValueKind.String);
        }
        try
        {
            var found = SevenZipLocator.AutoDetect();

            Assert.Equal(dir, found!.Directory);
            Assert.Equal("注册表", found.Source);
        }
        finally
        {
            Registry.LocalMachine.OpenSubKey("SOFTWARE", true)!.DeleteSubKeyTree("7-Zip", false);
        }
    }
}
