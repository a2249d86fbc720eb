/*
 * Checks that LegacyMenuService.Install writes a per-user COM registration, a handler entry for
 * each file-system scope and a folder-background command, and that Uninstall removes them so the
 * machine-level 7-Zip handler shows through again. Install needs the handler DLL file to exist;
 * without it, it must throw and write nothing. The constructor creates the DLL's folder, and
 * Dispose uninstalls and deletes the file, so each test starts from the same state.
 */
using Microsoft.Win32;
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class LegacyMenuServiceTests : IDisposable
{
    private const string ClsidKey = @"Software\Classes\CLSID\{6F2B7C51-9E4A-4E3D-9C2B-5A7E1F0D3C48}";
    private const string SevenZipClsid = "{23170F69-40C1-278A-1000-000100020000}";
    private static readonly string[] Scopes = ["*", "Directory", "Drive", "Folder"];

    public LegacyMenuServiceTests() =>
        Directory.CreateDirectory(Path.GetDirectoryName(LegacyMenuService.HandlerDllPath)!);

    public void Dispose()
    {
        LegacyMenuService.Uninstall();
        File.Delete(LegacyMenuService.HandlerDllPath);
    }

    [Fact]
    public void InstallRegistersEveryScopeAndUninstallRestoresSevenZip()
    {
        // 7-Zip's own handler, as its installer writes it for the machine.
        using (var machine = Registry.LocalMachine.CreateSubKey(@"Software\Classes\*\shellex\ContextMenuHandlers\7-Zip", true))
        {
            // A null value name writes the key's default value, which is where the CLSID is read
            // back below.
            machine.SetValue(null, SevenZipClsid, RegistryValueKind.String);
        }
        // An empty file is enough to pass the existence check that the second test shows failing.
        File.WriteAllText(LegacyMenuService.HandlerDllPath, string.Empty);
        var sevenZip = TestEnvironment.MakeSevenZipFolder();

        LegacyMenuService.Install(sevenZip);

        Assert.True(LegacyMenuService.IsInstalled());
        Assert.Equal(LegacyMenuService.HandlerDllPath, LegacyMenuService.GetRegisteredHandlerPath());
        using (var inproc = Registry.CurrentUser.OpenSubKey(ClsidKey + @"\InprocServer32"))
        {
            Assert.Equal("Both", inproc!.GetValue("ThreadingModel"));
        }
        foreach (var scope in Scopes)
        {
            using var handler = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{scope}\shellex\ContextMenuHandlers\7zAIWin11RCM");
            Assert.Equal("{6F2B7C51-9E4A-4E3D-9C2B-5A7E1F0D3C48}", handler!.GetValue(null));
            // ClassesRoot looks in the user's Software\Classes before the machine's, so this empty
            // default must come from the user side, masking the machine's 7-Zip CLSID in every
            // scope.
            using var builtIn = Registry.ClassesRoot.OpenSubKey($@"{scope}\shellex\ContextMenuHandlers\7-Zip");
            Assert.Equal(string.Empty, builtIn!.GetValue(null));
        }
        using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\7zAIWin11RCM\command"))
        {
            Assert.Equal($"\"{AppInfo.ExecutablePath}\" --verb add \"%V\"", command!.GetValue(null));
        }

        LegacyMenuService.Uninstall();

        Assert.False(LegacyMenuService.IsInstalled());
        Assert.Null(LegacyMenuService.GetRegisteredHandlerPath());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\7zAIWin11RCM"));
        // After Uninstall the merged view yields 7-Zip's own CLSID again, as written to the
        // machine key at the start.
        using (var restored = Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers\7-Zip"))
        {
            Assert.Equal(SevenZipClsid, restored!.GetValue(null));
        }
        // The machine key is removed by hand because the registry tree is shared by every test in
        // the run.
        Registry.LocalMachine.OpenSubKey(@"Software\Classes", true)!.DeleteSubKeyTree("*", false);
    }

    [Fact]
    public void InstallWithoutTheHandlerDllThrowsAndWritesNothing()
    {
        File.Delete(LegacyMenuService.HandlerDllPath);

        Assert.Throws<FileNotFoundException>(() => LegacyMenuService.Install(TestEnvironment.MakeSevenZipFolder()));

        Assert.False(LegacyMenuService.IsInstalled());
        Assert.Null(Registry.CurrentUser.OpenSubKey(ClsidKey));
    }
}
