/*
 * Checks the setup program by running it under Mono in each test's own HOME, which Session
 * provides. The tests cover the installed files, the shortcuts, the uninstall registry values,
 * whether the app is launched, the WebView2 check, updates over an existing install, and failure
 * reporting. Setup's exit code is checked every time: 0 for success, 2 when WebView2 is missing,
 * and 1 when the install fails.
 */
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests : Session
{
    /// <summary>
    /// Each entry pairs a file name inside the install folder with the built file it must match
    /// byte for byte.
    /// </summary>
    static readonly string[][] Payload =
    {
        new[] { "Sollero.exe", Built("stubs/Sollero", "Sollero.exe") },
        new[] { "resources.neu", Path.Combine(Root, "stubs/resources.neu") },
        new[] { "Uninstall Sollero.exe", Built("uninstall", "Uninstall.exe") },
    };

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a valid WebView2
    /// runtime registered.
    /// </summary>
    public InstallTests() { RegisterWebView2("120.0.2210.91"); }

    [Fact]
    public void SilentInstallPutsEverythingInPlaceAndStartsNothing()
    {
        Assert.Equal(0, Run(Setup, "/S").ExitCode);

        foreach (string[] file in Payload)
            Assert.Equal(File.ReadAllBytes(file[1]), File.ReadAllBytes(Path.Combine(InstallDir, file[0])));
        string exe = Path.Combine(InstallDir, "Sollero.exe");
        // In this environment each shortcut file holds its target path as plain text.
        Assert.Equal(exe, File.ReadAllText(StartMenu));
        Assert.Equal(exe, File.ReadAllText(Desktop));
        Assert.Equal(BuildInfo.Version, Entry("DisplayVersion"));
        // EstimatedSize is the payload's total size in KiB, using integer division. For example,
        // 3000 bytes gives 2.
        Assert.Equal((Payload.Sum(file => new FileInfo(file[1]).Length) / 1024).ToString(), Entry("EstimatedSize"));
        // The path is quoted because the uninstaller's file name contains a space.
        Assert.Equal("\"" + Path.Combine(InstallDir, "Uninstall Sollero.exe") + "\"", Entry("UninstallString"));
        Assert.Empty(AppProcesses());
    }

    [Fact]
    public void SilentInstallWithLaunchStartsTheApp()
    {
        Assert.Equal(0, Run(Setup, "/S /launch").ExitCode);
        Assert.NotEmpty(AppProcesses());
    }

    [Fact]
    public void InteractiveInstallStartsTheApp()
    {
        Assert.Equal(0, Run(Setup).ExitCode);
        Assert.True(File.Exists(Path.Combine(InstallDir, "Sollero.exe")));
        Assert.NotEmpty(AppProcesses());
    }

    [Fact]
    public void NullVersionMeansWebView2IsMissing()
    {
        RegisterWebView2("0.0.0.0");
        Assert.Equal(2, Run(Setup, "/S").ExitCode);
        Assert.False(Directory.Exists(InstallDir));
        Assert.Null(Entry("DisplayVersion"));
    }

    [Fact]
    public void UpdateReplacesFilesAndLeavesADeletedDesktopShortcutAway()
    {
        Assert.Equal(0, Run(Setup, "/S").ExitCode);
        File.Delete(Desktop);
        // The stale exe must be overwritten, and the extra file, which is not part of the payload,
        // must be gone after the update.
        File.WriteAllText(Path.Combine(InstallDir, "Sollero.exe"), "old");
        File.WriteAllText(Path.Combine(InstallDir, "sollero-win_x64.exe"), "old");

        Assert.Equal(0, Run(Setup, "/S").ExitCode);
        Assert.Equal(File.ReadAllBytes(Payload[0][1]), File.ReadAllBytes(Path.Combine(InstallDir, "Sollero.exe")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "sollero-win_x64.exe")));
        Assert.False(File.Exists(Desktop));
        Assert.True(File.Exists(StartMenu));
    }

    [Fact]
    public void FailedSilentInstallReportsOnStandardError()
    {
        // A file where the install folder goes.
        Directory.CreateDirectory(Path.GetDirectoryName(InstallDir));
        // A plain file at the install path makes creating the folder fail.
        File.WriteAllText(InstallDir, "");

        var setup = Run(Setup, "/S");
        Assert.Equal(1, setup.ExitCode);
        Assert.NotEqual("", setup.StandardError.ReadToEnd().Trim());
    }
}
