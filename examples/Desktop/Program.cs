using System;
using System.IO;
using System.Windows.Forms;
using Sage.Configuration;
using Sage.UI.Desktop;

/// <summary>Opens the desktop stand-in on the task file named on the command line.</summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string taskFile = args.Length > 0 ? args[0] : "tasks.xml";
        string settings = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(taskFile)), "desktop.settings.xml");
        if (!File.Exists(settings))
        {
            // A task file elsewhere, such as the saved one, runs with the example's settings, which the build copies here.
            settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop.settings.xml");
        }
        if (File.Exists(settings))
        {
            HostSettings.Load(settings);
        }
        // The browser stand-in, IExplore.Exe, lies in the program root.
        Environment.SetEnvironmentVariable("PATH", HostSettings.ProgramRoot + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Application.Run(new DesktopWindow(taskFile));
    }
}
