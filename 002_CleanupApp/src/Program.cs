/*
 * Runs a Windows Forms cleanup tool for IBM SPSS Statistics that first refuses to proceed while a
 * matching process is running and then offers two paths through a modal dialog. One path runs
 * push_uninstall.bat elevated and then clears preferences. The other only clears preferences. Both
 * paths end in CleanupPreferences, which deletes the per-user settings folder and registry keys.
 * Every step writes to a shared Logger, which must be created before any other method runs. Logger
 * appends timestamped lines to one text file in the temp directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace CleanupApp
{
    class Program
    {
        /// <summary>
        /// Set once at the start of Main and read by every other method without a null check, so
        /// none of them may be called before Main has created it.
        /// </summary>
        private static Logger logger;

        [STAThread]
        static void Main()
        {
            try
            {
                // Initialize logger first
                logger = new Logger();
                logger.LogInfo("=================================================");
                // The header and footer lines bracket each run, because the log file is appended
                // to and keeps the entries of earlier runs.
                logger.LogInfo("=== SPSS CLEANUP STARTED AT " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                logger.LogInfo("=================================================");
                logger.LogInfo("Script version: 1.0");
                logger.LogInfo("Windows Version: " + Environment.OSVersion.Version);
                logger.LogInfo("Current User: " + Environment.UserName);

                // Check if SPSS is running
                logger.LogInfo("Checking if SPSS Statistics is running...");
                bool isSPSSRunning = IsSPSSRunning();
                
                // Returning here still runs the finally block, so an aborted run also ends with
                // the completion footer in the log.
                if (isSPSSRunning)
                {
                    logger.LogWarning("SPSS is currently running. Cleanup aborted.");
                    MessageBox.Show(
                        "IBM SPSS Statistics is currently running.\n\n" +
                        "Please close SPSS before running this cleanup tool to avoid errors.",
                        "SPSS Is Running",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    return;
                }

                logger.LogInfo("No running SPSS processes found. Proceeding with cleanup.");

                // Show choice dialog
                ShowCleanupChoiceDialog();
            }
            catch (Exception ex)
            {
                // The logger stays null only if the Logger constructor itself throws, and then
                // only the message box reports the error.
                if (logger != null)
                {
                    logger.LogError("Critical error: " + ex.Message);
                    logger.LogError("Stack trace: " + ex.StackTrace);
                }
                MessageBox.Show(
                    "Error: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            finally
            {
                if (logger != null)
                {
                    logger.LogInfo("=== SPSS CLEANUP COMPLETED AT " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                    logger.LogInfo("=================================================");
                }
            }
        }

        /// <summary>
        /// The chosen operation runs inside a button's click handler on the UI thread, so
        /// ShowDialog returns only after that operation has finished. Main's finally block
        /// therefore logs completion after the real work. Closing the form with the title-bar
        /// button runs neither operation.
        /// </summary>
        static void ShowCleanupChoiceDialog()
        {
            Form choiceForm = new Form()
            {
                Text = "SPSS Cleanup Tool",
                Width = 450,
                Height = 250,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label label = new Label()
            {
                Text = "Please select the cleanup option:",
                Location = new System.Drawing.Point(20, 20),
                AutoSize = true,
                Font = new Font("Segoe UI", 10)
            };

            Button uninstallButton = new Button()
            {
                Text = "Uninstall",
                Location = new System.Drawing.Point(20, 60),
                Width = 390,
                Height = 50,
                Font = new Font("Segoe UI", 9)
            };

            Label uninstallDescLabel = new Label()
            {
                Text = "Uninstalls SPSS completely and clears all preferences",
                Location = new System.Drawing.Point(40, 90),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8)
            };

            Button prefsButton = new Button()
            {
                Text = "Remove Preferences Only",
                Location = new System.Drawing.Point(20, 120),
                Width = 390,
                Height = 50,
                Font = new Font("Segoe UI", 9)
            };

            Label prefsDescLabel = new Label()
            {
                Text = "Removes user preferences and settings (keeps SPSS installed)",
                Location = new System.Drawing.Point(40, 150),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8)
            };

            uninstallButton.Click += (sender, e) =>
            {
                logger.LogInfo("User selected: Uninstall");
                // Close is called before the long-running work starts, so the choice dialog is
                // dismissed once the handler returns. The uninstall's own message boxes then
                // appear on their own.
                choiceForm.Close();
                PerformUninstall();
            };

            prefsButton.Click += (sender, e) =>
            {
                logger.LogInfo("User selected: Remove Preferences Only");
                choiceForm.Close();
                PerformRemovePreferences();
            };

            choiceForm.Controls.Add(label);
            choiceForm.Controls.Add(uninstallButton);
            choiceForm.Controls.Add(uninstallDescLabel);
            choiceForm.Controls.Add(prefsButton);
            choiceForm.Controls.Add(prefsDescLabel);

            logger.LogInfo("Displaying cleanup options dialog to user...");
            choiceForm.ShowDialog();
        }

        static void PerformUninstall()
        {
            try
            {
                logger.LogInfo("Displaying confirmation dialog for Uninstall...");
                
                // Show confirmation
                DialogResult confirm = MessageBox.Show(
                    "This will completely uninstall SPSS Statistics.\n\n" +
                    "Are you sure you want to continue?",
                    "Confirm Uninstall",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                // Any answer other than Yes cancels, and nothing has been changed at that point.
                if (confirm != DialogResult.Yes)
                {
                    logger.LogInfo("User cancelled Uninstall operation.");
                    return;
                }

                logger.LogInfo("User confirmed Uninstall. Beginning uninstallation process...");

                // Find and run push_uninstall.bat
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                // The batch file is looked up beside the executable through BaseDirectory, not in
                // the working directory, so launching the tool from another folder still finds it.
                string uninstallBat = Path.Combine(currentDir, "push_uninstall.bat");

                logger.LogInfo("Current directory: " + currentDir);
                logger.LogInfo("Uninstall batch file path: " + uninstallBat);

                if (!File.Exists(uninstallBat))
                {
                    logger.LogError("Uninstall batch file not found: " + uninstallBat);
                    MessageBox.Show(
                        "Uninstall file not found:\n" + uninstallBat + "\n\n" +
                        "Please ensure push_uninstall.bat is in the same directory as this executable.",
                        "File Not Found",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    return;
                }

                logger.LogInfo("Executing uninstall batch file with administrator privileges...");
                // The "runas" verb only takes effect with UseShellExecute set to true. It makes
                // Windows show an elevation prompt before the batch file runs.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = uninstallBat,
                    UseShellExecute = true,
                    Verb = "runas"  // Run as administrator
                };

                Process uninstallProcess = Process.Start(startInfo);
                logger.LogInfo("Uninstall process started successfully.");
                
                // Wait for uninstall to complete
                logger.LogInfo("Waiting for uninstall process to complete...");
                // This blocks the UI thread until the batch file exits, so the preference cleanup
                // below never overlaps with the uninstaller.
                uninstallProcess.WaitForExit();
                logger.LogInfo("Uninstall process completed with exit code: " + uninstallProcess.ExitCode);
                // A nonzero exit code means the uninstall failed; it is reported as an error and the
                // preferences are left alone.
                if (uninstallProcess.ExitCode != 0)
                    throw new Exception("push_uninstall.bat exited with code " + uninstallProcess.ExitCode);

                // After uninstall, clean preferences
                logger.LogInfo("Starting preferences cleanup after uninstallation...");
                // Passing true also deletes the machine-wide install key, which only makes sense
                // once the program is gone.
                bool cleanupSuccess = CleanupPreferences(true);

                if (cleanupSuccess)
                {
                    logger.LogInfo("Preferences cleanup completed successfully.");
                    MessageBox.Show(
                        "Uninstall completed successfully!\n\n" +
                        "SPSS has been uninstalled and preferences have been cleared.",
                        "Uninstall Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                else
                {
                    logger.LogWarning("Uninstall completed but preferences cleanup had some errors.");
                    MessageBox.Show(
                        "Uninstall completed!\n\n" +
                        "SPSS has been uninstalled, but some preferences may not have been cleared.\n" +
                        "Check the log file for details.",
                        "Uninstall Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // User cancelled UAC prompt
                logger.LogError("Administrator privileges error: " + ex.Message);
                MessageBox.Show(
                    "Administrator privileges are required to uninstall SPSS.\n\n" +
                    "Please run this tool as Administrator.",
                    "Administrator Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
            catch (Exception ex)
            {
                logger.LogError("Error during uninstall: " + ex.Message);
                MessageBox.Show(
                    "Error during uninstall: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Only per-user data is touched here. CleanupPreferences is called with false, so the
        /// HKEY_LOCAL_MACHINE key is kept and the installation keeps working.
        /// </summary>
        static void PerformRemovePreferences()
        {
            try
            {
                logger.LogInfo("Displaying confirmation dialog for Remove Preferences...");
                
                // Show confirmation
                DialogResult confirm = MessageBox.Show(
                    "This will delete SPSS preferences set by you.\n\n" +
                    "Are you sure you want to continue?",
                    "Confirm Cleanup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );

                if (confirm != DialogResult.Yes)
                {
                    logger.LogInfo("User cancelled Remove Preferences operation.");
                    return;
                }

                logger.LogInfo("User confirmed Remove Preferences. Beginning cleanup process...");

                // Perform cleanup
                bool success = CleanupPreferences(false);

                if (success)
                {
                    logger.LogInfo("Preferences cleanup completed successfully.");
                    MessageBox.Show(
                        "Preferences cleanup completed successfully!",
                        "Cleanup Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                else
                {
                    logger.LogWarning("Cleanup completed with some errors.");
                    MessageBox.Show(
                        "Cleanup completed with some errors.\n\n" +
                        "Some files/registry entries may not have been deleted.",
                        "Cleanup Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error during cleanup: " + ex.Message);
                MessageBox.Show(
                    "Error during cleanup: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Returns true when the run must stop. Matching is a case-insensitive substring test
        /// against every process name, trying the keywords in order. For example, a process named
        /// "SPSSStats" becomes "spssstats", which already contains the first keyword "stats", so
        /// that keyword is logged. If the process list cannot be read, the user decides.
        /// </summary>
        static bool IsSPSSRunning()
        {
            try
            {
                // Possible SPSS process names
                string[] spssProcessNames = new string[] { "stats", "statistics", "spss", "ibmspss", "spssstats" };

                // The process list is read once and reused for every keyword rather than queried
                // per name.
                Process[] allProcesses = Process.GetProcesses();

                // Check for any process containing SPSS keywords
                foreach (string processName in spssProcessNames)
                {
                    if (allProcesses.Any(p => p.ProcessName.ToLower().Contains(processName.ToLower())))
                    {
                        logger.LogInfo("Found running SPSS process containing: " + processName);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError("Error checking if SPSS is running: " + ex.Message);
                // If check fails, ask user
                DialogResult result = MessageBox.Show(
                    "Unable to verify if SPSS is running.\n\n" +
                    "Error: " + ex.Message + "\n\n" +
                    "Do you want to continue anyway?",
                    "Warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );
                // Mapping the answer: Yes (continue anyway) returns false, so Main proceeds. No
                // returns true, so Main aborts with the "SPSS is running" message.
                return result == DialogResult.No;
            }
        }

        /// <summary>
        /// Returns true only when both the folder step and the registry step finished without an
        /// exception. A folder or key that is missing still counts as success. The machine-wide
        /// install key is deleted only with removeInstallKey, after an uninstall.
        /// </summary>
        static bool CleanupPreferences(bool removeInstallKey)
        {
            // Each step has its own try block, so a failure in the folder step does not stop the
            // registry step. Either failure only clears this flag.
            bool overallSuccess = true;

            // Delete user settings folder (complete folder deletion), in the user's roaming
            // application data folder wherever the profile lies
            string userPrefFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IBM", "SPSS Statistics", "one");
            try
            {
                logger.LogInfo("Attempting to delete SPSS folder: " + userPrefFolder);
                // A missing folder is logged and treated as success, so running the cleanup twice
                // does not report an error.
                if (Directory.Exists(userPrefFolder))
                {
                    // Remove read-only attributes
                    SetAttributesNormal(new DirectoryInfo(userPrefFolder));
                    Directory.Delete(userPrefFolder, true);
                    logger.LogInfo("Successfully deleted folder: " + userPrefFolder);
                }
                else
                {
                    logger.LogInfo("Folder not found: " + userPrefFolder);
                }
            }
            catch (Exception ex)
            {
                overallSuccess = false;
                logger.LogError("Failed to delete folder " + userPrefFolder + ": " + ex.Message);
            }

            // Delete user registry entries (equivalent to reg delete command)
            try
            {
                logger.LogInfo("Attempting to delete registry entry: HKEY_CURRENT_USER\\Software\\JavaSoft\\Prefs\\com");
                // With throwOnMissingSubKey set to false, a missing key returns quietly instead of
                // throwing, which keeps a clean machine counted as success.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\JavaSoft\Prefs\com", false);
                logger.LogInfo("Successfully deleted registry entry: HKEY_CURRENT_USER\\Software\\JavaSoft\\Prefs\\com");
                
                // This only runs after an uninstall and if the HKCU deletion above succeeded,
                // because both deletions share one try block.
                if (removeInstallKey)
                {
                    // Deleting under HKEY_LOCAL_MACHINE normally needs administrator rights. Only
                    // the batch file was started elevated, so if this process lacks those rights
                    // the call throws and the registry step counts as failed.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IBM\SPSS Statistics", false);
                    logger.LogInfo("Successfully deleted registry entry: HKEY_LOCAL_MACHINE\\SOFTWARE\\IBM\\SPSS Statistics");
                }
            }
            catch (Exception ex)
            {
                overallSuccess = false;
                logger.LogError("Failed to delete registry entry: " + ex.Message);
            }

            return overallSuccess;
        }

        // Helper method to remove readonly, hidden, system attributes
        static void SetAttributesNormal(DirectoryInfo dir)
        {
            try
            {
                // Depth-first: subdirectories are handled before this directory's files and before
                // the directory itself. By the time the parent is reset, everything below it has
                // already been reset.
                foreach (var subDir in dir.GetDirectories())
                {
                    SetAttributesNormal(subDir);
                }
                foreach (var file in dir.GetFiles())
                {
                    // Setting Normal clears read-only, hidden and system flags in one assignment
                    // instead of removing each flag separately.
                    file.Attributes = FileAttributes.Normal;
                }
                dir.Attributes = FileAttributes.Normal;
            }
            catch (Exception ex)
            {
                // The catch sits inside each recursion level, so an error in one subtree stops
                // only that directory's remaining work, and the caller continues with its
                // siblings.
                logger.LogError("Error setting file attributes: " + ex.Message);
            }
        }
    }

    // Logger class
    public class Logger
    {
        /// <summary>
        /// Fixed at construction to a single file name in the temp directory, so every run and
        /// every Logger instance writes to the same file.
        /// </summary>
        private string logFilePath;
        /// <summary>
        /// Static, so the lock serializes writes from all Logger instances, not just this one,
        /// since they share one file path.
        /// </summary>
        private static readonly object lockObj = new object();

        public Logger()
        {
            // Create log file in temp directory where user has write permissions
            string tempDir = Path.GetTempPath();
            // For example, with a temp path ending in "\Temp\", entries go to
            // "...\Temp\SPSS_Cleanup_Log.txt".
            logFilePath = Path.Combine(tempDir, "SPSS_Cleanup_Log.txt");
            
            // Record where the log file is created
            LogInfo("Log file created at: " + logFilePath);
        }

        public void LogInfo(string message)
        {
            WriteToLog("INFO", message);
        }

        public void LogWarning(string message)
        {
            WriteToLog("WARNING", message);
        }

        public void LogError(string message)
        {
            WriteToLog("ERROR", message);
        }

        /// <summary>
        /// Each call opens the file in append mode, writes one line as "timestamp - LEVEL -
        /// message" and closes it again, so nothing is left buffered if the program ends abruptly.
        /// </summary>
        private void WriteToLog(string level, string message)
        {
            try
            {
                lock (lockObj)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string logEntry = timestamp + " - " + level + " - " + message;
                    
                    // The second argument true appends to an existing file and creates it when it
                    // does not exist.
                    using (StreamWriter sw = new StreamWriter(logFilePath, true))
                    {
                        sw.WriteLine(logEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                // If logging fails, write to console as fallback
                Console.WriteLine("Logging error: " + ex.Message);
                // No exception leaves WriteToLog, so a log failure never interrupts the cleanup
                // step that was being logged.
                Console.WriteLine("Failed to log: " + message);
            }
        }

        /// <summary>
        /// Returns the path fixed in the constructor. Within this file nothing calls it.
        /// </summary>
        public string GetLogFilePath()
        {
            return logFilePath;
        }
    }
}
