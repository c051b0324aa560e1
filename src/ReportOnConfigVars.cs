/*
 * Registers the add-in with MicroStation and, when Run is called, hooks its reload, unloading and
 * new-design-file events. After a design file opens, the handler calls KeyinCommands.PWCommand to
 * publish the file's document data as configuration variables, then sets
 * REPORT_ON_CONFIG_VARS_LOADED to "1" in the active workspace. On unloading it starts the default
 * command. The constructor stores the instance in a static field that Instance returns.
 */
using System;
using BMI = Bentley.MicroStation.InteropServices;
using Bentley.MicroStation.InteropServices;

namespace ReportOnConfigVars
{
    [Bentley.MicroStation.AddIn(KeyinTree = "ReportOnConfigVars.commands.xml", MdlTaskID = "ReportOnConfigVars")]
    public sealed class ReportOnConfigVars : Bentley.MicroStation.AddIn
    {
        /// <summary>
        /// Set only by the constructor, so Instance returns null until the host has constructed the
        /// add-in.
        /// </summary>
        static ReportOnConfigVars s_App = null;

        private ReportOnConfigVars(System.IntPtr mdlDesc) : base(mdlDesc)
        {
            s_App = this;
        }

        internal static ReportOnConfigVars Instance
        {
            get { return s_App; }
        }

        protected override int Run(string[] commandLine)
        {   
            // Handlers are attached in Run rather than the constructor, so no event reaches them
            // before Run has been called.
            ReloadEvent += new ReloadEventHandler(this.ReloadEventMethod);
            UnloadingEvent += new UnloadingEventHandler(this.UnloadEventMethod);
            this.NewDesignFileEvent += new NewDesignFileEventHandler(this.NewDesignFileEventMethod);

            return 0;
        }

        private void ReloadEventMethod(Bentley.MicroStation.AddIn sender, ReloadEventArgs eventArgs)
        {
        }

        private void UnloadEventMethod(Bentley.MicroStation.AddIn sender, Bentley.MicroStation.AddIn.UnloadingEventArgs eventArgs)
        {
            Bentley.Interop.MicroStationDGN.Application BaseApp = Bentley.MicroStation.WinForms.Utils.ComApp;
            // Starts the default command so that whatever command is active is ended as the add-in
            // unloads.
            BaseApp.CommandState.StartDefaultCommand();
        }

        private void NewDesignFileEventMethod(Bentley.MicroStation.AddIn sender, NewDesignFileEventArgs eventArgs)
        {
            System.Diagnostics.Debug.WriteLine(String.Format("{0}, {1}", eventArgs.Name, eventArgs.WhenCode));
            // Only the AfterOpening stage acts, because PWCommand reads the active design file's
            // full name and needs the new file to be open.
            if (eventArgs.WhenCode == NewDesignFileEventArgs.When.AfterOpening)
            {
                // The empty string is passed only to satisfy the key-in signature; PWCommand never
                // reads its argument.
                KeyinCommands.PWCommand("");
                Bentley.Interop.MicroStationDGN.Application BaseApp = Bentley.MicroStation.InteropServices.Utilities.ComApp;
                BaseApp.ActiveWorkspace.AddConfigurationVariable("REPORT_ON_CONFIG_VARS_LOADED", "1", false);
            }

        }

        protected override void OnUnloading(Bentley.MicroStation.AddIn.UnloadingEventArgs eventArgs)
        {
            base.OnUnloading(eventArgs);
        }

        protected override void OnUnloaded(Bentley.MicroStation.AddIn.UnloadedEventArgs eventArgs)
        {
            base.OnUnloaded(eventArgs);
        }

    }
}
