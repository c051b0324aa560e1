/*
 * Integration tests that start the host process under mono with the add-in and sample.cfg, type
 * keyins into its standard input, and then read its standard output. When a report is requested,
 * xdotool fills in or cancels the save dialog, and ReadReport parses the SpreadsheetML file that
 * results. The store flag chooses whether the child process sees sample.store through
 * DMSCLI_STORE. GetFolderNoTests instead calls KeyinCommands.GetFolderNo in-process after setting
 * that variable itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ReportOnConfigVars.Tests
{
    // Runs the host stand-in with the add-in and stubs/sample.cfg as the README's start command does,
    // answering the report's save dialog with xdotool as a user would.
    public class HostTests
    {
        /// <summary>
        /// Used as the working directory, so relative names such as sample.cfg and sample.store
        /// resolve here.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each test gets its own temporary report path, so one test's file never satisfies
        /// another's checks.
        /// </summary>
        readonly string report = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        static Process Start(string file, string arguments, bool store)
        {
            // Redirection needs UseShellExecute off; stdin carries the keyins and stdout is
            // compared by tests.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Dir };
            // Set on every launch so the child does not inherit the value that GetFolderNoTests
            // puts into this process's environment.
            info.EnvironmentVariables["DMSCLI_STORE"] = store ? "sample.store" : "";
            return Process.Start(info);
        }

        // Types the lines into the host; when saveAs is given, the last line's dialog gets it and key.
        static string RunHost(bool store, string saveAs, string key, params string[] lines)
        {
            Process host = Start("mono", "HostStandIn.exe ReportOnConfigVars.dll sample.cfg", store);
            foreach (string line in lines)
                host.StandardInput.WriteLine(line);
            // Flushed before the dialog search so the host has every keyin, including the one that
            // opens the dialog.
            host.StandardInput.Flush();
            if (saveAs != null)
            {
                // --sync waits until a visible window with that title exists; the 60-second wait
                // fails the test if it never appears.
                Process xdotool = Start("xdotool", "search --sync --onlyvisible --name \"Location to save report\" windowfocus --sync type --delay 20 \"" + saveAs + "\"", false);
                Assert.True(xdotool.WaitForExit(60000));
                // "Return" accepts the typed name; "Escape" cancels the dialog.
                Start("xdotool", "key " + key, false).WaitForExit();
            }
            // exit must be sent before ReadToEnd, which blocks until the host closes its output.
            host.StandardInput.WriteLine("exit");
            string output = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
            return output;
        }

        static Dictionary<string, string[]> ReadReport(string path, List<string> names)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            // Skip(1) drops the header row of column names. A cell without a Data element becomes
            // null, which is why unset values appear as null in the expected arrays.
            List<string[]> rows = XDocument.Load(path).Descendants(ss + "Row").Skip(1)
                .Select(r => r.Elements(ss + "Cell").Select(c => (string)c.Element(ss + "Data")).ToArray()).ToList();
            // Kept in report order, so callers can check the sorting.
            names.AddRange(rows.Select(r => r[0]));
            // Keyed by the first cell; a duplicate variable name would make ToDictionary throw.
            return rows.ToDictionary(r => r[0]);
        }

        [Fact]
        public void UnloadingRestoresTheDefaultCommandAfterKeyins()
        {
            string output = RunHost(false, null, null, "REPORTONCONFIGVARS DEBUG", "REPORTONCONFIGVARS DEBUGG");
            // Only the misspelt keyin adds a line before the line that follows exit.
            Assert.Equal("Unknown keyin: REPORTONCONFIGVARS DEBUGG\nDefault command active\n", output);
        }

        [Fact]
        public void ReportSavesEveryVariableSortedByName()
        {
            RunHost(false, report, "Return", "REPORTONCONFIGVARS REPORT");
            List<string> names = new List<string>();
            Dictionary<string, string[]> rows = ReadReport(report, names);
            Assert.Equal(new[] { "HOST_ROOT", "PROJECT_PATHS", "SITE_STANDARDS", "USER_SEED" }, names);
            // Index 5 is null here because no datasource is set, so the path check leaves that
            // cell empty.
            Assert.Equal(new[] { "SITE_STANDARDS", "$(HOST_ROOT)/standards", "/opt/host/standards", "Site", "1", null }, rows["SITE_STANDARDS"]);
            Assert.Equal(new[] { "USER_SEED", "$(SITE_STANDARDS)/seed.dgn", "/opt/host/standards/seed.dgn", "User", "0", null }, rows["USER_SEED"]);
            // Without a datasource the pw: paths are not checked.
            Assert.Null(rows["PROJECT_PATHS"][5]);
        }

        [Fact]
        public void CancelledReportWritesNoFile()
        {
            RunHost(false, report, "Escape", "REPORTONCONFIGVARS REPORT");
            Assert.False(File.Exists(report));
        }

        [Fact]
        public void OpeningAStoredDesignFilePublishesItsProperties()
        {
            // With the store set, opening sample.dgn lets the add-in read its document and folder
            // properties.
            RunHost(true, report, "Return", "open sample.dgn", "REPORTONCONFIGVARS REPORT");
            Dictionary<string, string[]> rows = ReadReport(report, new List<string>());
            string[] expected = {
                "PWVAR_VAULTID", "2", "PWVAR_DOCID", "7", "PWVAR_DOCNAME", "deck.dgn", "PWVAR_FILENAME", "deck.dgn",
                "PWVAR_DOCDESC", "Deck plan", "PWVAR_DOCVERSION", "B", "PWVAR_DOCCREATETIME", "2026-01-05 09:00:00",
                "PWVAR_DOCUPDATETIME", "2026-02-10 14:30:00", "PWVAR_DOCFILEUPDATETIME", "2026-02-10 14:29:00",
                "PWVAR_DOCLASTRTLOCKTIME", "2026-02-11 08:15:00", "PWVAR_VAULTPATHNAME", @"Projects\Bridge",
                "PWVAR_FULLFILEPATHNAME", @"Projects\Bridge\deck.dgn", "PWVAR_VAULTPATHDESC", @"All projects\Bridge over the river",
                "PWVAR_VAULTNAME", "Bridge", "PWVAR_VAULTDESC", "Bridge over the river", "REPORT_ON_CONFIG_VARS_LOADED", "1" };
            // Pairs of name and expected value, each compared with the second cell of that
            // variable's row.
            for (int i = 0; i < expected.Length; i += 2)
                Assert.Equal(expected[i + 1], rows[expected[i]][1]);
            // The sixth cell joins paths with ';'; sorting before comparing makes the order
            // written irrelevant.
            Assert.Equal(new[] { @"pw:\\srv:sample\Documents\Projects\Bridge\pier.dgn", @"pw:\\srv:sample\Documents\Projects\Road" },
                rows["PROJECT_PATHS"][5].Split(';').OrderBy(p => p));
        }

        [Fact]
        public void AnUnknownDesignFileSetsNoPWVariable()
        {
            // A new empty file that the store cannot hold, so no document lookup can succeed.
            string design = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dgn");
            File.WriteAllText(design, "");
            RunHost(true, report, "Return", "open " + design, "REPORTONCONFIGVARS PW", "REPORTONCONFIGVARS REPORT");
            List<string> names = new List<string>();
            ReadReport(report, names);
            Assert.Contains("REPORT_ON_CONFIG_VARS_LOADED", names);
            Assert.DoesNotContain(names, n => n.StartsWith("PWVAR_"));
        }
    }

    public class GetFolderNoTests
    {
        [Fact]
        public void FindsFoldersAndDocumentsThatTheStoreHolds()
        {
            // A full path is used because this runs in the test process, whose working directory
            // may differ.
            Environment.SetEnvironmentVariable("DMSCLI_STORE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.store"));
            Assert.Equal(2, KeyinCommands.GetFolderNo(@"pw:\\srv:sample\Documents\Projects\Bridge"));
            // Forward slashes and a document name that the store holds in the folder still give
            // folder 2.
            Assert.Equal(2, KeyinCommands.GetFolderNo("pw://srv:sample/Documents/Projects/Bridge/deck.dgn"));
            // A document name that the store does not hold in that folder gives 0.
            Assert.Equal(0, KeyinCommands.GetFolderNo(@"pw:\\srv:sample\Documents\Projects\Bridge\pier.dgn"));
            Assert.Equal(0, KeyinCommands.GetFolderNo(@"pw:\\srv:sample\Documents\Projects\Road\deck.dgn"));
        }
    }
}
