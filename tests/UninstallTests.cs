/*
 * Runs the installed uninstaller from inside the install folder after a silent install with
 * WebView2 registered. The tests check what it removes and which shortcuts it leaves alone.
 */
using System.IO;
using Xunit;

public class UninstallTests : Session
{
    string Uninstaller => Path.Combine(InstallDir, "Uninstall Sollero.exe");

    public UninstallTests()
    {
        RegisterWebView2("120.0.2210.91");
        Assert.Equal(0, Run(Setup, "/S").ExitCode);
    }

    [Fact]
    public void SilentUninstallLeavesNothingOfOurs()
    {
        // This is the WebView2 data folder, named after the app's exe, which the uninstaller must
        // delete.
        string webViewData = Path.Combine(Home, ".local/share/Sollero.exe");
        Directory.CreateDirectory(webViewData);

        Assert.Equal(0, Run(Uninstaller, "/S").ExitCode);
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(Directory.Exists(webViewData));
        Assert.False(File.Exists(StartMenu));
        Assert.False(File.Exists(Desktop));
        Assert.Null(Entry("UninstallString"));
    }

    [Fact]
    public void ShortcutIntoASiblingFolderIsNotOurs()
    {
        // The link stand-in's file holds the target as text.
        File.WriteAllText(Desktop, Path.Combine(Home, ".local/share/Programs/Sollero Beta/Sollero.exe"));

        // Sollero Beta shares the install folder's name as a prefix, so this link must survive
        // while the Start Menu link is removed.
        Assert.Equal(0, Run(Uninstaller, "/S").ExitCode);
        Assert.True(File.Exists(Desktop));
        Assert.False(File.Exists(StartMenu));
    }
}
