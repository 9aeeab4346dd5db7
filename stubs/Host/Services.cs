// Stand-in for the suite's own services that tsDesktopTasks calls: settings, program paths,
// installed applications, the licence server's seat counter (which always refuses), tracing,
// XML escaping and argument checks. Written from the calls that src/ makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Sage.Configuration
{
    /// <summary>
    /// The one place the stand-ins take their settings from. Defaults run the README's start
    /// command as it stands; Load reads overrides from a settings file.
    /// </summary>
    public static class HostSettings
    {
        public class InstalledApp
        {
            public string Abbreviation;
            public string DisplayName;
            public string Process;
        }

        public static string ProgramRoot = AppDomain.CurrentDomain.BaseDirectory;
        public static string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static string OperatorId = "OPERATOR";
        public static string OperatorPassword = "";
        public static string RegistrationName;
        public static bool SetupWizardUnderWay;
        public static List<InstalledApp> InstalledApps = new List<InstalledApp>();

        /// <summary>Reads the attributes and App children of a Settings element.</summary>
        public static void Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement root = doc.DocumentElement;
            string baseFolder = Path.GetDirectoryName(Path.GetFullPath(file));
            if (root.HasAttribute("ProgramRoot")) ProgramRoot = Path.Combine(baseFolder, root.GetAttribute("ProgramRoot"));
            if (root.HasAttribute("DataFolder")) DataFolder = Path.Combine(baseFolder, root.GetAttribute("DataFolder"));
            if (root.HasAttribute("Operator")) OperatorId = root.GetAttribute("Operator");
            if (root.HasAttribute("Password")) OperatorPassword = root.GetAttribute("Password");
            RegistrationName = root.HasAttribute("RegistrationName") ? root.GetAttribute("RegistrationName") : null;
            SetupWizardUnderWay = root.GetAttribute("SetupWizardUnderWay") == "true";
            InstalledApps.Clear();
            foreach (XmlElement app in root.SelectNodes("App"))
            {
                InstalledApps.Add(new InstalledApp { Abbreviation = app.GetAttribute("Abbreviation"), DisplayName = app.GetAttribute("DisplayName"), Process = app.GetAttribute("Process") });
            }
        }
    }

    public static class Paths
    {
        private const string Scheme = "tspath://";

        /// <summary>"tspath://a/b.exe" is the file a/b.exe under the program root.</summary>
        public static string ResolveUrl(string url)
        {
            if (url != null && url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(HostSettings.ProgramRoot, url.Substring(Scheme.Length).Replace('\\', '/'));
            }
            return url;
        }
    }
}

namespace Sage.Configuration.Core
{
    using Sage.Configuration;

    public static class AppLookup
    {
        /// <summary>The abbreviation of the installed application whose program this is, else null.</summary>
        public static string GetAppAbbreviation(string process)
        {
            foreach (HostSettings.InstalledApp app in HostSettings.InstalledApps)
            {
                if (string.Compare(Paths.ResolveUrl(app.Process), Paths.ResolveUrl(process), true) == 0)
                {
                    return app.Abbreviation;
                }
            }
            return null;
        }
    }
}

namespace Sage.GoldInterop
{
    using Sage.Configuration;

    public class tsxInstalledApps
    {
        public class tsInstalledAppInfo
        {
            public string Abbreviation;
            public string DisplayName;
        }

        public tsInstalledAppInfo[] GetApplicationInfo()
        {
            List<tsInstalledAppInfo> list = new List<tsInstalledAppInfo>();
            foreach (HostSettings.InstalledApp app in HostSettings.InstalledApps)
            {
                list.Add(new tsInstalledAppInfo { Abbreviation = app.Abbreviation, DisplayName = app.DisplayName });
            }
            return list.ToArray();
        }
    }

    /// <summary>
    /// Stand-in for a licence server's seat counter. There is no licence server here, so it always
    /// refuses: counting applies, the status is never StatusNotActive and no seats are held.
    /// </summary>
    public class tsxUseCounter : IDisposable
    {
        public enum UseStatusEnum
        {
            StatusNotActive,
            StatusNoLicense
        }

        public tsxUseCounter(string key)
        {
        }

        public bool IsUseCountApplicable()
        {
            return true;
        }

        public UseStatusEnum UseStatus
        {
            get { return UseStatusEnum.StatusNoLicense; }
        }

        public int MaxUses
        {
            get { return 0; }
        }

        public int CurrentUses
        {
            get { return 0; }
        }

        public void Dispose()
        {
        }
    }
}

namespace Sage.GoldInterop.tsxCore
{
    using Sage.Configuration;

    public class tsApplicationInfo
    {
        public tsApplicationInfo(string abbreviation)
        {
        }

        /// <summary>The registered company name from the settings; null when there is none.</summary>
        public string RegistrationName()
        {
            return HostSettings.RegistrationName;
        }
    }
}

namespace Sage.Diagnostics
{
    using System.Diagnostics;

    public enum MessageType
    {
        Information,
        Warning,
        Error
    }

    public static class VerboseTrace
    {
        public static void WriteLine(object source, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), "Verbose");
        }
    }

    public static class ErrorTrace
    {
        public static void WriteLine(object source, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), "Error");
        }
    }

    public static class WarningTrace
    {
        public static void WriteLine(object source, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), "Warning");
        }
    }

    public static class EventLogger
    {
        public static void WriteMessage(string source, string message, MessageType type)
        {
            Trace.WriteLine(source + ": " + message, type.ToString());
        }
    }
}

namespace Sage.Xml
{
    public static class XmlStringEscape
    {
        public static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}

namespace Sage.LS1.Messaging
{
    public static class ArgumentValidator
    {
        public static void ValidateNonEmptyString(string value, string name, string source)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(source + ": " + name + " is null or empty", name);
            }
        }
    }
}

namespace Sage.Activation
{
    using System.Reflection;

    public static class TypeFactory
    {
        /// <summary>Loads the assembly, from the code base when one is given, and creates the type.</summary>
        public static object CreateDotNetComponent(string assembly, string type, string codeBase)
        {
            Assembly asm = string.IsNullOrEmpty(codeBase)
                ? Assembly.Load(assembly)
                : Assembly.LoadFrom(Sage.Configuration.Paths.ResolveUrl(codeBase));
            return Activator.CreateInstance(asm.GetType(type, true));
        }
    }
}
