// Stand-in for the CAD host that loads the add-in: not the host, only the members that src/ calls.
// Started as HostStandIn.exe ADDIN.dll [CONFIGURATION-FILE], it loads the add-in, calls Run, then
// reads lines from standard input: "open PATH" opens a design file, "exit" or the end of input
// unloads the add-in, and any other line is a keyin of the add-in's keyin tree.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace Bentley.MicroStation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string KeyinTree { get; set; }
        public string MdlTaskID { get; set; }
    }

    public abstract class AddIn
    {
        public delegate void ReloadEventHandler(AddIn sender, ReloadEventArgs eventArgs);
        public delegate void UnloadingEventHandler(AddIn sender, UnloadingEventArgs eventArgs);
        public delegate void NewDesignFileEventHandler(AddIn sender, NewDesignFileEventArgs eventArgs);

        public class ReloadEventArgs : EventArgs { }
        public class UnloadingEventArgs : EventArgs { }
        public class UnloadedEventArgs : EventArgs { }

        public class NewDesignFileEventArgs : EventArgs
        {
            public enum When { BeforeClosing, AfterOpening }
            public string Name { get; internal set; }
            public When WhenCode { get; internal set; }
        }

        public event ReloadEventHandler ReloadEvent;
        public event UnloadingEventHandler UnloadingEvent;
        public event NewDesignFileEventHandler NewDesignFileEvent;

        /// <summary>
        /// mdlDesc is ignored in this stub, and Main always passes IntPtr.Zero, whereas
        /// MicroStation hands the constructor the add-in's own MDL descriptor.
        /// </summary>
        protected AddIn(IntPtr mdlDesc) { }

        protected abstract int Run(string[] commandLine);

        protected virtual void OnUnloading(UnloadingEventArgs eventArgs)
        {
            if (UnloadingEvent != null) UnloadingEvent(this, eventArgs);
        }

        protected virtual void OnUnloaded(UnloadedEventArgs eventArgs) { }

        [STAThread]
        internal static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(args[0]);
            if (args.Length > 1) InteropServices.Utilities.ComApp.ActiveWorkspace.Load(args[1]);
            Type type = assembly.GetTypes().First(t => t.IsDefined(typeof(AddInAttribute), false));
            AddIn addIn = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            XmlDocument tree = new XmlDocument();
            tree.Load(assembly.GetManifestResourceStream(((AddInAttribute)type.GetCustomAttributes(typeof(AddInAttribute), false)[0]).KeyinTree));
            // Run always gets an empty array here, whereas MicroStation passes it the arguments of
            // the command that loaded the add-in.
            addIn.Run(new string[0]);

            string line;
            while ((line = Console.ReadLine()) != null && (line = line.Trim()) != "exit")
            {
                if (line.StartsWith("open "))
                    addIn.Open(Path.GetFullPath(line.Substring(5).Trim()));
                else if (line.Length > 0)
                    Keyin(assembly, tree, line);
            }
            addIn.OnUnloading(new UnloadingEventArgs());
            addIn.OnUnloaded(new UnloadedEventArgs());
        }

        // Raises the closing stage for the file it replaces, then AfterOpening for the new one.
        private void Open(string path)
        {
            Bentley.Interop.MicroStationDGN.Application app = InteropServices.Utilities.ComApp;
            if (app.ActiveDesignFile != null && NewDesignFileEvent != null)
                NewDesignFileEvent(this, new NewDesignFileEventArgs { Name = app.ActiveDesignFile.FullName, WhenCode = NewDesignFileEventArgs.When.BeforeClosing });
            app.ActiveDesignFile = new Bentley.Interop.MicroStationDGN.DesignFile { FullName = path };
            if (NewDesignFileEvent != null)
                NewDesignFileEvent(this, new NewDesignFileEventArgs { Name = path, WhenCode = NewDesignFileEventArgs.When.AfterOpening });
        }

        // Finds the keyin that starts the line, without regard to case, and hands the rest to its method.
        private static void Keyin(Assembly assembly, XmlDocument tree, string line)
        {
            foreach (XmlElement handler in tree.GetElementsByTagName("KeyinHandler"))
            {
                string keyin = handler.GetAttribute("Keyin");
                if (line.StartsWith(keyin, StringComparison.OrdinalIgnoreCase) && (line.Length == keyin.Length || line[keyin.Length] == ' '))
                {
                    string function = handler.GetAttribute("Function");
                    int dot = function.LastIndexOf('.');
                    assembly.GetType(function.Substring(0, dot), true).GetMethod(function.Substring(dot + 1))
                        .Invoke(null, new object[] { line.Substring(keyin.Length).Trim() });
                    return;
                }
            }
            Console.WriteLine("Unknown keyin: " + line);
        }
    }
}

namespace Bentley.MicroStation.InteropServices
{
    public static class Utilities
    {
        public static Bentley.Interop.MicroStationDGN.Application ComApp { get { return Bentley.Interop.MicroStationDGN.Application.Instance; } }
    }
}

namespace Bentley.MicroStation.WinForms
{
    public static class Utils
    {
        public static Bentley.Interop.MicroStationDGN.Application ComApp { get { return Bentley.Interop.MicroStationDGN.Application.Instance; } }
    }
}

namespace Bentley.Interop.MicroStationDGN
{
    public class Application
    {
        internal static readonly Application Instance = new Application();
        public Workspace ActiveWorkspace { get; } = new Workspace();
        public DesignFile ActiveDesignFile { get; internal set; }
        public CommandState CommandState { get; } = new CommandState();
    }

    public class DesignFile
    {
        public string FullName { get; internal set; }
    }

    public class CommandState
    {
        public void StartDefaultCommand()
        {
            // Only prints a line in this stub; in MicroStation this call starts the default
            // command.
            Console.WriteLine("Default command active");
        }
    }

    // The variables live in the native table of libstdmdlbltin.so, which the add-in enumerates.
    public class Workspace
    {
        [DllImport("stdmdlbltin.dll", CharSet = CharSet.Ansi)]
        private static extern int mdlSystem_getCfgVarByIndex(ref IntPtr name, ref IntPtr value, ref int level, ref bool locked, int index);

        [DllImport("stdmdlbltin.dll", CharSet = CharSet.Ansi)]
        private static extern int cfgvar_define(string name, string value, int level, bool locked);

        // Defines the variable at the application level; a locked variable keeps its value.
        public void AddConfigurationVariable(string Name, string Value, bool Locked)
        {
            cfgvar_define(Name, Value, 1, Locked);
        }

        // With Expand, each $(NAME) is replaced by that variable's expanded value, empty when undefined.
        public string ConfigurationVariableValue(string Name, bool Expand)
        {
            int level;
            string value = Find(Name, out level) ?? "";
            return Expand ? Regex.Replace(value, @"\$\((\w+)\)", m => ConfigurationVariableValue(m.Groups[1].Value, true)) : value;
        }

        private static string Find(string name, out int level)
        {
            IntPtr n = IntPtr.Zero, v = IntPtr.Zero;
            bool locked = false;
            level = 0;
            for (int i = 0; mdlSystem_getCfgVarByIndex(ref n, ref v, ref level, ref locked, i) == 0; i++)
                if (Marshal.PtrToStringAnsi(n) == name) return Marshal.PtrToStringAnsi(v);
            return null;
        }

        // Reads "NAME = value" lines, "%level N" for the level of the lines after it, "%lock NAME"
        // and "#" comments.
        internal void Load(string path)
        {
            int level = 0;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int found = 0, equals = line.IndexOf('=');
                string name = line.StartsWith("%lock ") ? line.Substring(6).Trim() : null;
                string value = name != null ? Find(name, out found) : null;
                if (line.StartsWith("%level "))
                    level = int.Parse(line.Substring(7));
                else if (value != null)
                    cfgvar_define(name, value, found, true);
                else if (!line.StartsWith("#") && equals > 0)
                    cfgvar_define(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim(), level, false);
            }
        }
    }
}
