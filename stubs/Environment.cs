// Stand-in for the Windows shell folders that Mono off Windows lacks: Programs (the Start Menu)
// is "" there. Compiled only off Windows; in the global namespace it is found before System's
// Environment, so Sollero.cs stays as it is. Programs takes the Windows layout under the profile,
// every other folder is handed to System.Environment.
internal static class Environment
{
    public enum SpecialFolder
    {
        Programs = System.Environment.SpecialFolder.Programs,
        DesktopDirectory = System.Environment.SpecialFolder.DesktopDirectory,
        LocalApplicationData = System.Environment.SpecialFolder.LocalApplicationData,
    }

    public static string GetFolderPath(SpecialFolder folder)
    {
        if (folder == SpecialFolder.Programs)
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs");
        return System.Environment.GetFolderPath((System.Environment.SpecialFolder)folder);
    }
}
