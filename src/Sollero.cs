/*
 * Installs the app for the current user and exits with 0 on success, 1 on a cancel or failure, and
 * 2 when WebView2 is missing. Main first checks the registry for WebView2, then finds copies of
 * the app running from the install folder and closes them, asking first unless /S was given.
 * Installer.Run then decompresses the embedded gzip payload into the per-user program folder,
 * creates shortcuts and writes the uninstall registry entry. Product supplies the paths and
 * argument checks, and Shortcut handles the .lnk files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Paths are rebuilt on each read from the current user's special folders, so they follow whichever
/// account runs the setup.
/// </summary>
internal static class Product
{
    public const string Name = "Sollero";
    public const string Exe = "Sollero.exe";
    public const string Uninstaller = "Uninstall Sollero.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sollero";

    public static readonly string[] ProcessNames = { "Sollero", "sollero-win_x64" };

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);

    public static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk");

    public static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk");

    /// <summary>
    /// For example, this resolves to the local application data folder joined with "Sollero.exe",
    /// which is a folder name, not the executable.
    /// </summary>
    public static string WebViewData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Exe);

    /// <summary>
    /// Matches whole arguments without regard to case, so "/s" counts but "/silent" does not.
    /// </summary>
    public static bool Silent(string[] args)
    {
        foreach (string arg in args)
            if (string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool Has(string[] args, string flag)
    {
        foreach (string arg in args)
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Returns false if the user said no to closing it. In silent mode it always closes.
    public static bool CloseRunningApp(bool silent, string action)
    {
        var running = new List<Process>();
        // The trailing backslash keeps a sibling folder such as "Sollero2" from matching. TrimEnd
        // stops the backslash from being doubled when the path already ends in one.
        string ours = InstallDir.TrimEnd('\\') + "\\";

        foreach (string name in ProcessNames) {
            foreach (Process p in Process.GetProcessesByName(name)) {
                // Only ours.
                try {
                    // Reading MainModule can throw for a process this one cannot inspect, and the
                    // catch below skips such processes.
                    string path = p.MainModule.FileName;
                    if (path.StartsWith(ours, StringComparison.OrdinalIgnoreCase)) running.Add(p);
                }
                catch { /* cannot read it, so it is not one we shipped */ }
            }
        }
        // When no copy is running, the install goes ahead without a prompt.
        if (running.Count == 0) return true;

        if (!silent) {
            DialogResult answer = MessageBox.Show(
                Name + " is open. Close it to " + action + "?",
                Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Cancel or dismissing the dialog returns false, and Main then exits with 1.
            if (answer != DialogResult.OK) return false;
        }

        // WM_CLOSE first.
        foreach (Process p in running) {
            try {
                // Each process gets up to 5 seconds to close its window, then it is killed and
                // given up to 5 more seconds. Errors are swallowed, so the method returns true
                // even if a process survived.
                p.CloseMainWindow();
                if (!p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
        }
        return true;
    }

    // Only take shortcuts that point at us. A .lnk that never points at us is left alone.
    public static void DeleteShortcutIfOurs(string path)
    {
        if (!File.Exists(path)) return;
        // TargetOf returns null for a link it cannot read, and the condition below deletes such a
        // link too.
        string target = Shortcut.TargetOf(path);
        // The trailing separator stops a target in a sibling folder that starts with the same name
        // from counting as ours.
        if (target == null || target.StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
    }
}

/// <summary>
/// Reads and writes .lnk files through the shell link COM object, using IShellLinkW for the fields
/// and IPersistFile for loading and saving.
/// </summary>
internal static class Shortcut
{
    public static void Create(string path, string target, string description)
    {
        // The working directory is the target's folder, and the icon is the target's first icon,
        // at index 0.
        IShellLinkW link = (IShellLinkW)new ShellLinkObject();
        link.SetPath(target);
        link.SetWorkingDirectory(Path.GetDirectoryName(target));
        link.SetDescription(description);
        link.SetIconLocation(target, 0);

        // The shortcut's folder is created first so that Save does not fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
        System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
    }

    public static string TargetOf(string path)
    {
        try {
            IShellLinkW link = (IShellLinkW)new ShellLinkObject();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
            // GetPath writes at most Capacity characters, which is 1024 here, into the buffer.
            var buffer = new System.Text.StringBuilder(1024);
            link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
            // Any failure, such as a missing file or a file that is not a link, gives null instead
            // of throwing.
            return buffer.ToString();
        }
        catch { return null; }
    }
}

internal static class Installer
{
    /// <summary>
    /// Each pair gives an embedded gzip resource and the file name it becomes inside InstallDir,
    /// and members are written in this order.
    /// </summary>
    private static readonly string[][] Payload =
    {
        new[] { "payload/Sollero.exe.gz",    "Sollero.exe" },
        new[] { "payload/resources.neu.gz",  "resources.neu" },
        new[] { "payload/Uninstall.exe.gz",  "Uninstall Sollero.exe" },
    };

    /// <summary>
    /// Adds up the uncompressed sizes stored in each member's companion ".size" resource. The total
    /// drives the progress fraction and EstimatedSize.
    /// </summary>
    public static long TotalBytes()
    {
        long total = 0;
        foreach (string[] entry in Payload) total += SizeOf(entry[0]);
        return total;
    }

    private static long SizeOf(string resource)
    {
        // The ".size" resource holds a decimal byte count as text, and a missing resource or
        // unparsable text throws.
        using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource + ".size"))
        using (var reader = new StreamReader(s))
            return long.Parse(reader.ReadToEnd().Trim());
    }

    public static bool HasWebView2()
    {
        string[] keys =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
        };
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (string key in keys) {
            try {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey client = baseKey.OpenSubKey(key)) {
                    if (client == null) continue;
                    string version = client.GetValue("pv") as string;
                    if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return true;
                }
            }
            catch { }
        }
        return false;
    }

    // Streams each member out to a .new file, then moves it into place.
    public static void Run(Action<double> progress)
    {
        string dir = Product.InstallDir;
        // An existing uninstall key marks a reinstall, which decides the desktop shortcut below.
        bool installedBefore;
        using (RegistryKey previous = Registry.CurrentUser.OpenSubKey(Product.UninstallKey))
            installedBefore = previous != null;

        Directory.CreateDirectory(dir);
        long total = TotalBytes();
        long done = 0;
        // One 256 KiB buffer is reused for every member.
        var buffer = new byte[256 * 1024];

        foreach (string[] entry in Payload) {
            string destination = Path.Combine(dir, entry[1]);
            // Extracting to ".new" leaves the existing file untouched until the new copy is fully
            // written.
            string partial = destination + ".new";

            using (Stream source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(entry[0]))
            using (var gzip = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write)) {
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, read);
                    done += read;
                    // The fraction counts uncompressed bytes, so 50 MB done of 200 MB gives 0.25.
                    // It is capped at 1.0 in case a ".size" value undercounts.
                    progress(Math.Min(1.0, (double)done / total));
                }
            }

            // File.Move throws if the destination exists, so the old file is removed first.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(partial, destination);
        }

        string exe = Path.Combine(dir, Product.Exe);

        string shippedName = Path.Combine(dir, "sollero-win_x64.exe");
        // Deletes a file with this name if one is present, and ignores any failure.
        if (File.Exists(shippedName)) { try { File.Delete(shippedName); } catch { } }

        Shortcut.Create(Product.StartMenuShortcut, exe, "Sollero: sounds, kits and your cloud");
        // The desktop shortcut is made on a first install, and on a reinstall only refreshed if it
        // still exists, so one the user deleted stays gone.
        if (!installedBefore || File.Exists(Product.DesktopShortcut))
            Shortcut.Create(Product.DesktopShortcut, exe, "Sollero: sounds, kits and your cloud");

        // A per-user uninstall entry, so the app appears in the installed programs list without
        // administrator rights.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Product.UninstallKey)) {
            string uninstaller = Path.Combine(dir, Product.Uninstaller);
            key.SetValue("DisplayName", Product.Name);
            key.SetValue("DisplayVersion", BuildInfo.Version);
            key.SetValue("Publisher", Product.Name);
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            // The path is quoted because the file name contains spaces, and the quiet form adds
            // /S.
            key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /S");
            key.SetValue("URLInfoAbout", "https://product.example");
            key.SetValue("HelpLink", "mailto:support@product.example");
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // The size is in kilobytes, so 52,428,800 bytes is stored as 51200.
            key.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord);
            // NoModify and NoRepair hide the modify and repair options in the programs list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    public static void Launch()
    {
        string exe = Path.Combine(Product.InstallDir, Product.Exe);
        // The app is started through the shell, with the install folder as its working directory.
        Process.Start(new ProcessStartInfo(exe) {
            WorkingDirectory = Product.InstallDir,
            UseShellExecute = true,
        });
    }
}

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        bool silent = Product.Silent(args);
        // Visual styles only matter when dialogs can appear.
        if (!silent) Application.EnableVisualStyles();

        if (!Installer.HasWebView2()) {
            if (!silent) MessageBox.Show(
                "Sollero needs Microsoft Edge WebView2, which this computer does not have yet. " +
                "Get the Evergreen Runtime from https://developer.microsoft.com/microsoft-edge/webview2/, " +
                "then run this setup again.",
                Product.Name + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Exit code 2 tells a caller that the WebView2 prerequisite is missing.
            return 2;
        }

        if (!Product.CloseRunningApp(silent, "install the new version")) return 1;

        // No progress UI exists here, so the callback ignores its value.
        try { Installer.Run(delegate(double ignored) { }); }
        catch (Exception error) {
            // A silent run reports the failure on standard error instead of in a dialog.
            if (silent) { Console.Error.WriteLine(error.Message); return 1; }
            MessageBox.Show(
                "Sollero could not be installed: " + error.Message,
                Product.Name + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // A silent run starts it only when /launch is passed.
        if (silent && !Product.Has(args, "/launch")) return 0;
        Installer.Launch();
        return 0;
    }
}
