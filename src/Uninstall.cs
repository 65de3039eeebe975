using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstall
{
    [STAThread]
    static int Main(string[] args)
    {
        bool silent = Product.Silent(args);
        if (!silent) Application.EnableVisualStyles();

        // Running copies must be closed before their files are deleted. Declining aborts with no
        // change.
        if (!Product.CloseRunningApp(silent, "uninstall")) return 1;

        try {
            Product.DeleteShortcutIfOurs(Product.StartMenuShortcut);
            Product.DeleteShortcutIfOurs(Product.DesktopShortcut);
            if (Directory.Exists(Product.WebViewData)) Directory.Delete(Product.WebViewData, true);

            // Windows lets a running program move its own file but not delete it, so an
            // uninstaller inside the install folder moves itself out to the temp folder first.
            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (self.StartsWith(Product.InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                File.Move(self, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " " + Product.Uninstaller));
            if (Directory.Exists(Product.InstallDir)) Directory.Delete(Product.InstallDir, true);

            Registry.CurrentUser.DeleteSubKeyTree(Product.UninstallKey, false);
        }
        catch (Exception error) {
            // A silent run reports the error on stderr and shows no dialog.
            if (silent) { Console.Error.WriteLine(error.Message); return 1; }
            MessageBox.Show(
                "Sollero could not be uninstalled: " + error.Message,
                Product.Name + " Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}
