/*
 * Checks ShellVerbHandler: TryHandle returns false for arguments that are not a verb call, and
 * otherwise true with an exit code. Add runs 7zG.exe from the saved path; here that file is a
 * shell script that records its arguments.
 */
using SevenZipAIWin11RCM.Services;

namespace SevenZipAIWin11RCM.Tests;

public class ShellVerbHandlerTests
{
    [Fact]
    public async Task AddStartsSevenZipsAddDialogForTheFolder()
    {
        var sevenZip = TestEnvironment.MakeSevenZipFolder();
        var recorded = Path.Combine(sevenZip, "args.txt");
        var gui = Path.Combine(sevenZip, "7zG.exe");
        // The script writes to a temp name and then renames it, so the polling below never reads a
        // half-written file.
        File.WriteAllText(gui, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{recorded}.tmp' && mv '{recorded}.tmp' '{recorded}'\n");
        File.SetUnixFileMode(gui, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        SettingsStore.Save(new AppSettings { SevenZipPath = sevenZip });
        var folder = Directory.CreateTempSubdirectory("7zrcm-work-").FullName;

        Assert.True(ShellVerbHandler.TryHandle(["--VERB", "add", folder + Path.DirectorySeparatorChar], out var code));

        Assert.Equal(0, code);
        // The script may not have run yet when TryHandle returns, so the test polls up to 100 × 50
        // ms, about 5 s.
        for (var i = 0; i < 100 && !File.Exists(recorded); i++) await Task.Delay(50);
        Assert.Equal(["a", "-ad", "-saa", "--", folder, folder], File.ReadAllLines(recorded));
    }

    [Fact]
    public void BadUsageGivesTwoAndNoSevenZipGivesOne()
    {
        SettingsStore.Save(new AppSettings { SevenZipPath = Path.Combine(Path.GetTempPath(), "no-7zip-here") });
        var folder = Directory.CreateTempSubdirectory("7zrcm-work-").FullName;

        Assert.False(ShellVerbHandler.TryHandle(["--legacy-menu", "on"], out _));
        Assert.True(ShellVerbHandler.TryHandle(["--verb", "add"], out var missing));
        Assert.True(ShellVerbHandler.TryHandle(["--verb", "extract", folder], out var unknown));
        Assert.True(ShellVerbHandler.TryHandle(["--verb", "add", Path.Combine(folder, "gone")], out var absent));
        Assert.True(ShellVerbHandler.TryHandle(["--verb", "add", folder], out var notFound));

        // Missing path, unknown verb and nonexistent folder each give 2; a valid folder with no
        // 7-Zip at the saved path gives 1.
        Assert.Equal([2, 2, 2, 1], new[] { missing, unknown, absent, notFound });
    }
}
