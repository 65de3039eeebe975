using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs under Mono as a user would, each test on a HOME of its own inside the
// run's HOME, which it removes afterwards along with any app it started.
public abstract class Session : IDisposable
{
    // <root>/tests/bin/<configuration>/net48
    static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
    protected static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;
    protected static string Built(string project, string file) => Path.Combine(Root, project, "bin", Output.Parent.Name, "net48", file);
    protected static readonly string Setup = Built("setup", "Sollero Setup.exe");

    protected readonly string Home = Path.Combine(Environment.GetEnvironmentVariable("HOME"), Guid.NewGuid().ToString());
    protected string InstallDir => Path.Combine(Home, ".local/share/Programs/Sollero");
    protected string StartMenu => Path.Combine(Home, ".config/Microsoft/Windows/Start Menu/Programs/Sollero.lnk");
    protected string Desktop => Path.Combine(Home, "Desktop/Sollero.lnk");

    protected Session() { Directory.CreateDirectory(Home); }

    public void Dispose()
    {
        foreach (int id in AppProcesses()) Process.GetProcessById(id).Kill();
        Directory.Delete(Home, true);
    }

    // The WebView2 runtime's registration, as Mono keeps HKCU.
    protected void RegisterWebView2(string version)
    {
        string key = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}");
        Directory.CreateDirectory(key);
        new XElement("values", new XElement("value", new XAttribute("name", "pv"), new XAttribute("type", "string"), version))
            .Save(Path.Combine(key, "values.xml"));
    }

    protected string Entry(string name)
    {
        string values = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/sollero/values.xml");
        if (!File.Exists(values)) return null;
        return XDocument.Load(values).Root.Elements().Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
    }

    // Waits for the program to exit. Standard error stays open for reading.
    protected Process Run(string exe, string arguments = "")
    {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetDirectoryName(Setup);
        Process process = Process.Start(start);
        Assert.True(process.WaitForExit(60000), exe + " did not exit");
        return process;
    }

    // Under Mono the app runs as mono-sgen, so it is found by its command line.
    protected int[] AppProcesses()
    {
        string exe = Path.Combine(InstallDir, "Sollero.exe");
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id => id.All(char.IsDigit)).Where(id => {
            try { return File.ReadAllText("/proc/" + id + "/cmdline").Contains(exe); }
            catch (IOException) { return false; }
        }).Select(int.Parse).ToArray();
    }
}
