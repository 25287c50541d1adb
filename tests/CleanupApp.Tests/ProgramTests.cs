/*
 * Runs the cleanup tool's non-public Main end to end under Mono. Each test first gives it a
 * temporary working folder and configuration home. Main runs on an STA thread, where a timer
 * answers each dialog by clicking the button named next in a list. RunMain returns the dialog
 * titles seen and only the part of the shared log file written during the run. Each test steers
 * Main down one branch by creating preference folders, registry keys, a fake running process or an
 * uninstall batch file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CleanupApp.Tests
{
    // Runs Program.Main as the exe does and answers its dialogs in order by clicking the named buttons.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The log file is shared across runs and grows between them, so RunMain reads only from
        /// the length it had before the run.
        /// </summary>
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "SPSS_Cleanup_Log.txt");
        /// <summary>
        /// The batch file sits next to the test binary. Dispose deletes it whether or not the test
        /// created it.
        /// </summary>
        private static readonly string Batch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "push_uninstall.bat");
        private readonly string _workDir = Path.Combine(Path.GetTempPath(), "cleanup-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _prefs;

        // The user's application data folder is Mono's XDG_CONFIG_HOME, here a folder of the test's own.
        public ProgramTests()
        {
            Directory.CreateDirectory(_workDir);
            Environment.CurrentDirectory = _workDir;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_workDir, "config"));
            _prefs = Path.Combine(_workDir, "config", "IBM", "SPSS Statistics", "one");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            File.Delete(Batch);
            // The test moves out of the working folder before deleting it recursively.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(_workDir, true);
        }

        private static (List<string> titles, string log) RunMain(params string[] answers)
        {
            var titles = new List<string>();
            long start = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            var thread = new Thread(() =>
            {
                // A Windows Forms timer ticks on the thread whose message loop is running. This
                // includes the loops of the modal dialogs Main opens, so it can act while Main is
                // blocked on a dialog.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                Form answered = null;
                timer.Tick += (s, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                    // Remembering the last answered form stops a second click while the first
                    // BeginInvoke is still pending.
                    if (form == null || form == answered) return;
                    answered = form;
                    // A process that exits while IsSPSSRunning reads the process list makes it ask; go on as a user would.
                    bool checkFailed = form.Text == "Warning";
                    if (!checkFailed) titles.Add(form.Text);
                    // Titles are counted after Add, so the first dialog gets answers[0]. Warning
                    // dialogs are not counted and are always answered Yes. A missing answer or
                    // button closes the form instead.
                    string answer = checkFailed ? "Yes" : answers.ElementAtOrDefault(titles.Count - 1);
                    // Ampersands are mnemonic markers in button text and are removed before
                    // comparing.
                    Button button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                    // BeginInvoke defers the click until the tick handler returns, so the dialog
                    // closes from its own message loop.
                    if (button != null) form.BeginInvoke(new Action(button.PerformClick));
                    else form.BeginInvoke(new Action(form.Close));
                };
                timer.Start();
                // Main is found by reflection in Logger's assembly and invoked with no arguments,
                // so it must take no parameters.
                typeof(Logger).Assembly.GetType("CleanupApp.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                timer.Stop();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A Main stuck on an unanswered dialog fails the test after two minutes instead of
            // hanging.
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "Main did not return");
            // ReadWrite sharing lets the read succeed even if the log is still open for writing.
            using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = start;
                return (titles, new StreamReader(fs).ReadToEnd());
            }
        }

        private static IEnumerable<Control> Controls(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        private void CreatePreferences()
        {
            Directory.CreateDirectory(Path.Combine(_prefs, "sub"));
            string file = Path.Combine(_prefs, "sub", "prefs.xml");
            File.WriteAllText(file, "<prefs/>");
            // The read-only file checks that preference removal still deletes such files.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            Registry.CurrentUser.CreateSubKey(@"Software\JavaSoft\Prefs\com\ibm").SetValue("x", "1");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IBM\SPSS Statistics\one").SetValue("x", "1");
        }

        private void AssertPreferencesGone()
        {
            Assert.False(Directory.Exists(_prefs));
            // The parent key of the one created is checked, so the cleanup must remove more than
            // the leaf key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\JavaSoft\Prefs\com"));
        }

        private static RegistryKey InstallKey() => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IBM\SPSS Statistics");

        [Fact]
        public void RefusesWhileSpssRuns()
        {
            // A copy of sleep under a process name the tool looks for stands in for the running
            // application for sixty seconds. It is killed in finally even if assertions fail.
            string fake = Path.Combine(_workDir, "spssstats");
            File.Copy("/bin/sleep", fake);
            Process.Start("chmod", "+x " + fake).WaitForExit();
            using (Process spss = Process.Start(fake, "60"))
            {
                try
                {
                    var (titles, log) = RunMain("OK");
                    Assert.Equal(new[] { "SPSS Is Running" }, titles);
                    Assert.Contains("Found running SPSS process containing: s", log);
                    Assert.Contains("SPSS is currently running. Cleanup aborted.", log);
                    Assert.Contains("=== SPSS CLEANUP COMPLETED AT", log);
                }
                finally
                {
                    spss.Kill();
                    spss.WaitForExit();
                }
            }
        }

        [Fact]
        public void RemovePreferencesOnlyDeletesFolderAndKeys()
        {
            CreatePreferences();
            // The answers pick the menu choice, confirm it, and dismiss the completion message,
            // one per dialog title asserted next.
            var (titles, log) = RunMain("Remove Preferences Only", "Yes", "OK");
            Assert.Equal(new[] { "SPSS Cleanup Tool", "Confirm Cleanup", "Cleanup Complete" }, titles);
            AssertPreferencesGone();
            Assert.NotNull(InstallKey()); // the package stays installed
            Assert.Contains("Preferences cleanup completed successfully.", log);
        }

        [Fact]
        public void UninstallRunsBatchWaitsThenClearsPreferences()
        {
            CreatePreferences();
            string marker = Path.Combine(_workDir, "uninstalled");
            // The one-second sleep before the marker means the marker exists after Main returns
            // only if the tool waited for the batch to exit.
            File.WriteAllText(Batch, "#!/bin/sh\nsleep 1\necho done > '" + marker + "'\nexit 0\n");
            Process.Start("chmod", "+x " + Batch).WaitForExit();
            var (titles, log) = RunMain("Uninstall", "Yes", "OK");
            Assert.Equal(new[] { "SPSS Cleanup Tool", "Confirm Uninstall", "Uninstall Complete" }, titles);
            Assert.True(File.Exists(marker));
            Assert.Contains("Uninstall process completed with exit code: 0", log);
            AssertPreferencesGone();
            Assert.Null(InstallKey());
        }

        [Fact]
        public void UninstallWithoutBatchReportsFileNotFound()
        {
            CreatePreferences();
            var (titles, log) = RunMain("Uninstall", "Yes", "OK");
            Assert.Equal(new[] { "SPSS Cleanup Tool", "Confirm Uninstall", "File Not Found" }, titles);
            Assert.Contains("Uninstall batch file not found: " + Batch, log);
            // Without the batch, the run stops at File Not Found and the preferences are left in
            // place.
            Assert.True(Directory.Exists(_prefs));
        }
    }
}
