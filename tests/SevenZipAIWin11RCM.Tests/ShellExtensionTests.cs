/*
 * Checks the menu root's title, icon and state through its COM-style methods, which return 0 on
 * success and hand back strings allocated with CoTaskMem that the caller must free. The icon path
 * comes from 7-Zip's registry key, so once that key is deleted GetIcon returns an error.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SevenZipAIWin11RCM.ShellExt;

namespace SevenZipAIWin11RCM.Tests;

public class ShellExtensionTests
{
    [Fact]
    public void MenuRootIsTitledSevenZipWithItsIconAndHiddenWithoutASelection()
    {
        var dir = TestEnvironment.MakeSevenZipFolder();
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\7-Zip", true))
        {
            key.SetValue("Path64", dir, RegistryValueKind.String);
        }
        var root = new SevenZipMenuRoot();
        try
        {
            Assert.Equal(0, root.GetTitle(null, out var title));
            Assert.Equal("7-Zip", Marshal.PtrToStringUni(title));
            Marshal.FreeCoTaskMem(title);

            Assert.Equal(0, root.GetIcon(null, out var icon));
            Assert.Equal(Path.Combine(dir, "7zFM.exe"), Marshal.PtrToStringUni(icon));
            Marshal.FreeCoTaskMem(icon);

            // With a null selection, the state is hidden.
            Assert.Equal(0, root.GetState(null, 0, out var state));
            Assert.Equal(ShellInterop.EcsHidden, state);
        }
        finally
        {
            Registry.LocalMachine.OpenSubKey("SOFTWARE", true)!.DeleteSubKeyTree("7-Zip", false);
        }
        Assert.NotEqual(0, root.GetIcon(null, out _));
    }
}
