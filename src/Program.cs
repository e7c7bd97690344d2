/*
 * Acts as both installer and uninstaller for one desktop application, choosing its mode in Main
 * from its own file name and from command-line switches. An uninstall goes to PerformUninstall, a
 * silent install to PerformSilentInstall, and any other run opens a SetupWizardForm with the
 * resolved folder and launch flags. The silent install unpacks the embedded "AppPayload" zip
 * through SafeExtractEntry, copies this executable in as uninstall.exe, creates shortcuts and
 * writes the per-user uninstall registry key that GetInstalledDir and IsExistingInstallation later
 * read back. Both PerformUninstall and PerformSilentInstall end the process through
 * Environment.Exit instead of returning. Each first calls EnsureProcessesTerminated so that
 * running copies of the application do not lock the files it touches.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace BeldaLor
{
    /// <summary>
    /// Every member is static, and the only shared state is the constants below, so the helpers can
    /// be called in any order from Main or from the wizard form.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Written as DisplayName into the uninstall registry key by RegisterUninstall.
        /// </summary>
        public const string AppName = "NORDANEX.PK FBR DIGITAL INVOICING";
        /// <summary>
        /// Name of the main executable inside the install folder. IsExistingInstallation accepts a
        /// folder as installed only when this file is present, and the silent install launches it
        /// and points shortcuts at it.
        /// </summary>
        public const string AppExeName = "di_fbr_mobile.exe";
        /// <summary>
        /// Written as DisplayVersion by RegisterUninstall.
        /// </summary>
        public const string AppVersion = "2.4.157";
        public const string AppPublisher = "EXAMPLE SOFTWARE (PRIVATE) LIMITED";
        /// <summary>
        /// Per-user uninstall key. Its InstallLocation value is how later runs find the installed
        /// folder, and uninstall deletes the whole key under both HKCU and HKLM.
        /// </summary>
        public const string RegistryKeyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DI-FBR";
        /// <summary>
        /// The per-user Run key: a value placed here is started by Windows at logon.
        /// </summary>
        public const string AutoStartKeyName = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Serves both as the Run value name and as a folder name, both in the default install path
        /// and in one of the start menu folders.
        /// </summary>
        public const string AutoStartValueName = "DI-FBR";

        /// <summary>
        /// Called with a null new name and MOVEFILE_DELAY_UNTIL_REBOOT, it asks Windows to delete a
        /// file at the next restart, which is the last resort for files that stay locked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// Flag for MoveFileEx that queues the operation until the next restart instead of doing it
        /// at once.
        /// </summary>
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        /// <summary>
        /// Windows Forms and the WScript.Shell COM object used by CreateShortcut both need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Mode flags filled in by the argument loop. shouldLaunch starts true and is turned
            // off only by silent mode without a launch or update switch, or by /nolaunch.
            bool isUninstall = false;
            bool isSilent = false;
            bool isAutoUpdate = false;
            bool shouldLaunch = true;
            bool forceNoLaunch = false;
            bool explicitLaunch = false;
            bool forceInteractive = false;
            bool isFromTemp = false;
            string customInstallDir = null;
            string targetDirArg = null;

            try
            {
                // An executable whose file name contains "uninstall" in any case, such as the
                // uninstall.exe copy made by PerformSilentInstall, runs in uninstall mode with no
                // switch at all. If reading the location fails, the flag stays false.
                string currentFileName = System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location);
                if (currentFileName != null && currentFileName.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isUninstall = true;
                }
            }
            catch { }

            // Each argument is checked against fixed switch sets, and unknown arguments are
            // ignored. The order of switches matters little, because the launch rules are applied
            // after the loop.
            foreach (string arg in args)
            {
                // The argument is only trimmed, because all matches below ignore case.
                string trimmedArg = arg.Trim();
                if (trimmedArg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    isUninstall = true;
                }
                else if (trimmedArg.Equals("/fromtemp", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-fromtemp", StringComparison.OrdinalIgnoreCase))
                {
                    isFromTemp = true;
                }
                else if (trimmedArg.StartsWith("/targetdir=", StringComparison.OrdinalIgnoreCase))
                {
                    // The 11-character prefix is cut and surrounding quotes and spaces are
                    // trimmed, so "/targetdir=C:\App" gives C:\App. Only the uninstall branch
                    // reads this value.
                    targetDirArg = trimmedArg.Substring(11).Trim('"', ' ');
                }
                else if (trimmedArg.Equals("/silent", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-silent", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/s", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-s", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/verysilent", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-verysilent", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-quiet", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/q", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-q", StringComparison.OrdinalIgnoreCase))
                {
                    // All five silent spellings have the same effect: no wizard is shown and,
                    // unless overridden below, nothing is launched.
                    isSilent = true;
                }
                else if (trimmedArg.Equals("/update", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-update", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/auto", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-auto", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/autoupdate", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-autoupdate", StringComparison.OrdinalIgnoreCase))
                {
                    // An update keeps launching on even in silent mode, because the check after
                    // the loop exempts isAutoUpdate.
                    isAutoUpdate = true;
                    shouldLaunch = true; 
                }
                else if (trimmedArg.Equals("/background", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-background", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/bg", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-bg", StringComparison.OrdinalIgnoreCase))
                {
                    // Background is the same as silent plus update together, so the install runs
                    // without UI and still launches the app afterwards.
                    isSilent = true;
                    isAutoUpdate = true;
                    shouldLaunch = true;
                }
                else if (trimmedArg.Equals("/wizard", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-wizard", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/setup", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-setup", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/interactive", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-interactive", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/gui", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-gui", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/fresh", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-fresh", StringComparison.OrdinalIgnoreCase))
                {
                    // Affects only the wizard. It stops the update-only flag passed to
                    // SetupWizardForm from being set.
                    forceInteractive = true;
                }
                else if (trimmedArg.Equals("/launch", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-launch", StringComparison.OrdinalIgnoreCase) ||
                         trimmedArg.Equals("/run", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-run", StringComparison.OrdinalIgnoreCase))
                {
                    // explicitLaunch is what lets /launch beat silent mode in the check after the
                    // loop.
                    shouldLaunch = true;
                    explicitLaunch = true;
                }
                else if (trimmedArg.Equals("/nolaunch", StringComparison.OrdinalIgnoreCase) || trimmedArg.Equals("-nolaunch", StringComparison.OrdinalIgnoreCase))
                {
                    // forceNoLaunch is kept apart from shouldLaunch so that a later /launch or
                    // /update in the argument list cannot undo it.
                    shouldLaunch = false;
                    forceNoLaunch = true;
                }
                else if (trimmedArg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // The five-character prefix "/dir=" is cut and quotes are trimmed. The value
                    // becomes the install folder, and also the uninstall target when /targetdir=
                    // is absent.
                    customInstallDir = trimmedArg.Substring(5).Trim('"', ' ');
                }
            }

            // For example, "/s" alone gives no launch, while "/s /update" or "/s /launch" still
            // launches.
            if (isSilent && !explicitLaunch && !isAutoUpdate)
            {
                shouldLaunch = false;
            }

            // /nolaunch wins over every other switch, because it is applied last.
            if (forceNoLaunch)
            {
                shouldLaunch = false;
            }

            if (isUninstall)
            {
                // Target precedence is /targetdir=, then /dir=, then the registered
                // InstallLocation or the default folder.
                string uninstallTarget = !string.IsNullOrEmpty(targetDirArg) ? targetDirArg : (!string.IsNullOrEmpty(customInstallDir) ? customInstallDir : GetInstalledDir());
                PerformUninstall(uninstallTarget, isSilent, isFromTemp);
                return;
            }

            string detectedDir;
            // A detected install supplies the folder only when /dir= was not given, so an explicit
            // folder always wins.
            bool existingInstall = IsExistingInstallation(out detectedDir);
            if (existingInstall && string.IsNullOrEmpty(customInstallDir))
            {
                customInstallDir = detectedDir;
            }

            // Only the silent path uses finalTargetDir, and it is never null. The wizard receives
            // customInstallDir instead.
            string finalTargetDir = string.IsNullOrEmpty(customInstallDir) ? GetInstalledDir() : customInstallDir;

            if (isSilent)
            {
                // The silent install ends the process itself. The return only keeps the wizard
                // code below from being reached in the source.
                PerformSilentInstall(finalTargetDir, shouldLaunch);
                return;
            }

            // Interactive path: the visual styles setup must come before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // customInstallDir can be null here when nothing was detected and no /dir was given. The
            // last argument is true only for an update without a wizard switch.
            Application.Run(new SetupWizardForm(customInstallDir, shouldLaunch, existingInstall || isAutoUpdate, isAutoUpdate && !forceInteractive));
        }

        /// <summary>
        /// Returns true if any argument, after trimming and compared without case, is /nolaunch or
        /// -nolaunch. This is the same test that Main applies inline.
        /// </summary>
        private static bool argsAreExplicitNoLaunch(string[] args)
        {
            foreach (string a in args)
            {
                if (a.Trim().Equals("/nolaunch", StringComparison.OrdinalIgnoreCase) ||
                    a.Trim().Equals("-nolaunch", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks two places in order, and accepts each only if the folder holds AppExeName. The
        /// first is the InstallLocation registry value and the second is the default folder. An
        /// exception in either step is swallowed and counts as a miss, so the method returns false
        /// rather than throwing.
        /// </summary>
        public static bool IsExistingInstallation(out string detectedDir)
        {
            // The out value must be set on every path, including the false return at the end.
            detectedDir = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyName))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("InstallLocation");
                        // The value is checked for null, emptiness and an existing folder before
                        // it is used in a path, because a stale key can point at a deleted folder.
                        if (val != null && !string.IsNullOrEmpty(val.ToString()) && Directory.Exists(val.ToString()))
                        {
                            string exePath = Path.Combine(val.ToString(), AppExeName);
                            if (File.Exists(exePath))
                            {
                                detectedDir = val.ToString();
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            // Fallback for installs whose registry key is missing but whose files are still in the
            // default place.
            try
            {
                string defaultDir = GetDefaultInstallDir();
                if (Directory.Exists(defaultDir) && File.Exists(Path.Combine(defaultDir, AppExeName)))
                {
                    detectedDir = defaultDir;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Unlike IsExistingInstallation, this accepts the registered folder without looking for
        /// the executable. It also falls back to the default folder even when that folder does not
        /// exist, so the result is never null.
        /// </summary>
        public static string GetInstalledDir()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyName))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("InstallLocation");
                        if (val != null && !string.IsNullOrEmpty(val.ToString()) && Directory.Exists(val.ToString()))
                        {
                            return val.ToString();
                        }
                    }
                }
            }
            catch { }

            return GetDefaultInstallDir();
        }

        public static string GetDefaultInstallDir()
        {
            // Resolves to LocalApplicationData\Programs\DI-FBR. This is a per-user location,
            // matching the HKCU keys written elsewhere.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AutoStartValueName);
        }

        /// <summary>
        /// Removes shortcuts, registry entries and the install folder, and the finally block always
        /// ends the process with exit code 0, even after an error. If this executable lives inside
        /// the folder to be deleted, it first hands off to a copy of itself in the temp folder and
        /// exits, because files in use cannot be removed.
        /// </summary>
        public static void PerformUninstall(string targetDir, bool isSilent, bool isFromTemp)
        {
            try
            {
                try
                {
                    string currentPath = Assembly.GetExecutingAssembly().Location;
                    string currentDir = Path.GetDirectoryName(currentPath);

                    // Skipped when already running as the temp copy, which keeps the copy from
                    // spawning yet another copy.
                    if (!isFromTemp && !string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir))
                    {
                        try
                        {
                            // Full paths without trailing backslashes are compared so that C:\App
                            // and C:\App\ match. The second test catches an executable in a
                            // subfolder, such as C:\App\bin under C:\App.
                            string normCurrent = Path.GetFullPath(currentDir).TrimEnd('\\');
                            string normTarget = Path.GetFullPath(targetDir).TrimEnd('\\');
                            if (normCurrent.Equals(normTarget, StringComparison.OrdinalIgnoreCase) ||
                                normCurrent.StartsWith(normTarget + "\\", StringComparison.OrdinalIgnoreCase))
                            {
                                string tempBase = Path.GetTempPath();
                                // An 8-hex-character slice of a GUID gives each run its own file
                                // name, such as nordanex_uninst_1a2b3c4d.exe, so a copy still
                                // waiting to be deleted is not overwritten.
                                string tempUninstallerPath = Path.Combine(tempBase, "nordanex_uninst_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                                File.Copy(currentPath, tempUninstallerPath, true);

                                // The target is passed along so the copy removes the same folder
                                // this process resolved. The quotes keep a path with spaces as one
                                // argument, and a trailing backslash is dropped so that it does not
                                // escape the closing quote.
                                string spawnedArgs = "/uninstall /fromtemp \"/targetdir=" + targetDir.TrimEnd('\\') + "\"";
                                if (isSilent)
                                {
                                    spawnedArgs += " /silent";
                                }

                                ProcessStartInfo psiTemp = new ProcessStartInfo
                                {
                                    FileName = tempUninstallerPath,
                                    Arguments = spawnedArgs,
                                    UseShellExecute = true,
                                    WorkingDirectory = tempBase
                                };
                                Process.Start(psiTemp);
                                // Exiting at once releases this executable's lock on the install
                                // folder, so the copy can delete it.
                                Environment.Exit(0);
                                return;
                            }
                        }
                        catch { }
                    }

                    // Silent mode skips both the confirmation and the final message box.
                    if (!isSilent)
                    {
                        DialogResult res = MessageBox.Show(
                            "Are you sure you want to completely remove NORDANEX.PK FBR DIGITAL INVOICING and all of its components from your computer?",
                            "Uninstall NORDANEX.PK FBR DIGITAL INVOICING",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (res != DialogResult.Yes)
                        {
                            // A temp copy schedules its own deletion even when the user cancels,
                            // so it does not remain in the temp folder.
                            if (isFromTemp) CleanupSelf(currentPath);
                            Environment.Exit(0);
                            return;
                        }
                    }

                    // Stops running app processes before deleting anything, so their files are not
                    // locked.
                    EnsureProcessesTerminated();

                    // Three shortcut names are tried on both the user desktop and the all-users
                    // desktop. Deleting from the all-users desktop can fail without admin rights,
                    // and that failure is ignored like every other one here.
                    string[] desktopShortcuts = new string[] {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "nordanex.pk.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR Desktop.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "nordanex.pk.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "DI-FBR Desktop.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "DI-FBR.lnk")
                    };
                    foreach (string s in desktopShortcuts)
                    {
                        try { if (File.Exists(s)) File.Delete(s); } catch { }
                    }

                    // Start menu folders under two names, for both the user and all users, are
                    // deleted recursively together with their shortcuts.
                    string[] startMenuFolders = new string[] {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "nordanex.pk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "nordanex.pk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AutoStartValueName),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", AutoStartValueName)
                    };
                    foreach (string f in startMenuFolders)
                    {
                        try { if (Directory.Exists(f)) Directory.Delete(f, true); } catch { }
                    }

                    try
                    {
                        // The key is opened writable, which is required for DeleteValue. The Run
                        // value is removed only when present.
                        using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(AutoStartKeyName, true))
                        {
                            if (runKey != null && runKey.GetValue(AutoStartValueName) != null)
                            {
                                runKey.DeleteValue(AutoStartValueName, false);
                            }
                        }
                    }
                    catch { }

                    // The main uninstall key and a second fixed uninstall key are deleted under
                    // both HKCU and HKLM. The false argument means a missing key is not an error,
                    // and HKLM failures without admin rights are swallowed.
                    try { Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyName, false); } catch { }
                    try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvriLix.DIFBRPKFBRDIGITALINVOICING", false); } catch { }
                    try { Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyName, false); } catch { }
                    try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvriLix.DIFBRPKFBRDIGITALINVOICING", false); } catch { }

                    if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir))
                    {
                        try
                        {
                            // Read-only attributes are cleared first, because a recursive
                            // Directory.Delete fails on read-only files.
                            foreach (string p in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories))
                            {
                                try { File.SetAttributes(p, FileAttributes.Normal); } catch { }
                            }
                        }
                        catch { }

                        bool success = false;
                        // Up to five attempts with 300 ms after each failure, about 1.5 s in all,
                        // give just-killed processes time to release their handles.
                        for (int retry = 1; retry <= 5; retry++)
                        {
                            try
                            {
                                Directory.Delete(targetDir, true);
                                success = true;
                                break;
                            }
                            catch
                            {
                                System.Threading.Thread.Sleep(300);
                            }
                        }

                        // Fallback: each file is deleted, and any that stay locked are queued for
                        // deletion at restart. A hidden cmd then removes the folder after a short
                        // delay.
                        if (!success && Directory.Exists(targetDir))
                        {
                            try
                            {
                                foreach (string p in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories))
                                {
                                    try { File.Delete(p); }
                                    catch { try { MoveFileEx(p, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { } }
                                }
                            }
                            catch { }
                            try
                            {
                                ProcessStartInfo deleteCmd = new ProcessStartInfo
                                {
                                    FileName = "cmd.exe",
                                    Arguments = "/c timeout /t 2 /nobreak > NUL & rmdir /s /q \"" + targetDir + "\"",
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    CreateNoWindow = true
                                };
                                Process.Start(deleteCmd);
                            }
                            catch { }
                        }
                    }

                    if (!isSilent)
                    {
                        MessageBox.Show("NORDANEX.PK FBR DIGITAL INVOICING was successfully removed from your computer.", 
                                        "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // The temp copy schedules its own file for deletion only after all work,
                    // including the final message box, is done.
                    if (isFromTemp)
                    {
                        CleanupSelf(currentPath);
                    }
                }
                catch (Exception ex)
                {
                    // Any error that escapes the steps above is reported only in interactive mode,
                    // and the process still exits with code 0.
                    if (!isSilent)
                    {
                        MessageBox.Show("Error during uninstall: " + ex.Message, "Uninstall Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            finally
            {
                // Runs on every path, so this method never returns to its caller.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// An executable cannot delete its own file while it runs. A hidden cmd therefore waits
        /// about one second, giving this process time to exit, and then force-deletes the file.
        /// </summary>
        private static void CleanupSelf(string exePath)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c timeout /t 1 /nobreak > NUL & del /f /q \"" + exePath + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Kills every process named di_fbr_mobile or di_fbr_desktop except the current one, and
        /// waits up to 3 s for each to end. A failure on one process, such as access denied, is
        /// skipped and the rest are still handled.
        /// </summary>
        public static void KillRunningInstances()
        {
            try
            {
                int self = Process.GetCurrentProcess().Id;
                string[] targetNames = new string[] { "di_fbr_mobile", "di_fbr_desktop" };
                foreach (string name in targetNames)
                {
                    Process[] procs = Process.GetProcessesByName(name);
                    foreach (Process p in procs)
                    {
                        try
                        {
                            // Comparing against the current id keeps the method from killing
                            // itself if this process ever has one of those names.
                            if (p.Id != self)
                            {
                                p.Kill();
                                p.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// After one kill pass, polls until no matching process other than this one remains. The
        /// method returns without error either way, whether the processes ended or time ran out.
        /// </summary>
        public static void EnsureProcessesTerminated(int maxWaitSeconds = 6)
        {
            KillRunningInstances();
            // At 200 ms per poll there are five polls per second, so the default 6 seconds gives
            // 30 polls.
            int iterations = maxWaitSeconds * 5;
            int selfPid = Process.GetCurrentProcess().Id;
            for (int i = 0; i < iterations; i++)
            {
                bool stillRunning = false;
                foreach (string name in new string[] { "di_fbr_mobile", "di_fbr_desktop" })
                {
                    Process[] procs = Process.GetProcessesByName(name);
                    foreach (Process p in procs)
                    {
                        if (p.Id != selfPid)
                        {
                            stillRunning = true;
                            break;
                        }
                    }
                    if (stillRunning) break;
                }
                // Returns at the first poll that finds no matching process, so the usual case
                // costs no waiting.
                if (!stillRunning) return;
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Extracts one zip entry over a file that may be read-only or locked. It first makes four
        /// direct attempts 200 ms apart. If all fail, it renames the existing file aside and tries
        /// twice more, since Windows allows renaming a running executable even when it cannot be
        /// overwritten. The renamed file is then deleted or queued for deletion at restart.
        /// </summary>
        public static void SafeExtractEntry(ZipArchiveEntry entry, string destinationPath)
        {
            // ExtractToFile does not create missing parent folders, so they are created here for
            // nested entries.
            string dirPath = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            if (File.Exists(destinationPath))
            {
                // A read-only target would make the overwrite fail on every attempt, so the
                // attribute is cleared first.
                try { File.SetAttributes(destinationPath, FileAttributes.Normal); } catch { }
            }

            for (int attempt = 1; attempt <= 4; attempt++)
            {
                try
                {
                    entry.ExtractToFile(destinationPath, true);
                    return;
                }
                catch (Exception)
                {
                    // There is no sleep after the fourth failure: control falls straight through
                    // to the rename fallback.
                    if (attempt == 4) break;
                    System.Threading.Thread.Sleep(200);
                }
            }

            // For example, app.dll becomes app.dll.1a2b3c4d.old. The random part avoids clashing
            // with a .old file left over from an earlier run.
            string stagingPath = destinationPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old";
            try
            {
                if (File.Exists(destinationPath))
                {
                    // A failed rename is ignored and extraction is still attempted, since the lock
                    // may have been released by now.
                    File.Move(destinationPath, stagingPath);
                }
            }
            catch { }

            try
            {
                entry.ExtractToFile(destinationPath, true);
            }
            catch
            {
                System.Threading.Thread.Sleep(300);
                // One last retry after 300 ms. If this also fails, the old file is put back under
                // its name and the exception goes to the caller.
                try
                {
                    entry.ExtractToFile(destinationPath, true);
                }
                catch
                {
                    // The old file is moved back only if the rename actually happened, so the
                    // install folder is never left without the file.
                    try { if (File.Exists(stagingPath)) { File.Delete(destinationPath); File.Move(stagingPath, destinationPath); } } catch { }
                    throw;
                }
            }

            // Reached only after a successful extraction in the fallback path.
            if (File.Exists(stagingPath))
            {
                try
                {
                    File.Delete(stagingPath);
                }
                catch
                {
                    // A renamed file that is still locked, such as a running executable, can only
                    // be removed at the next restart.
                    try { MoveFileEx(stagingPath, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes every *.old and *.tmp file anywhere under the install folder, including staging
        /// files that SafeExtractEntry could not remove. Files that are still locked are skipped
        /// silently.
        /// </summary>
        public static void CleanupTempArtifacts(string installDir)
        {
            try
            {
                if (Directory.Exists(installDir))
                {
                    string[] oldFiles = Directory.GetFiles(installDir, "*.old", SearchOption.AllDirectories);
                    foreach (string o in oldFiles)
                    {
                        try { File.Delete(o); } catch { }
                    }

                    string[] tmpFiles = Directory.GetFiles(installDir, "*.tmp", SearchOption.AllDirectories);
                    foreach (string t in tmpFiles)
                    {
                        try { File.Delete(t); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Any exception ends the install with exit code 1, and otherwise the finally block exits
        /// with code 0, so this method never returns to Main.
        /// </summary>
        public static void PerformSilentInstall(string targetInstallDir, bool shouldLaunch)
        {
            int exitCode = 0;
            try
            {
                // A relative folder, as /dir= may give, is made full for the prefix check below.
                targetInstallDir = Path.GetFullPath(targetInstallDir);

                // Running copies are stopped before any file is overwritten, which saves
                // SafeExtractEntry from falling back to its slower steps.
                EnsureProcessesTerminated();

                if (!Directory.Exists(targetInstallDir))
                {
                    Directory.CreateDirectory(targetInstallDir);
                }

                Assembly asm = Assembly.GetExecutingAssembly();
                // If the "AppPayload" resource is missing, the stream is null and no files are
                // extracted, but shortcuts and registry entries are still written.
                using (Stream zipStream = asm.GetManifestResourceStream("AppPayload"))
                {
                    if (zipStream != null)
                    {
                        using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Entries whose resolved path does not start with targetInstallDir
                                // are skipped. targetInstallDir was made full above, in the same
                                // form GetFullPath produces here.
                                string destinationPath = Path.GetFullPath(Path.Combine(targetInstallDir, entry.FullName));
                                // For example, an entry named "../x.dll" resolves outside the
                                // target folder and is skipped.
                                if (destinationPath.StartsWith(targetInstallDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    // An entry with an empty Name is a folder entry whose FullName
                                    // ends in '/', so only the folder is created.
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        if (!Directory.Exists(destinationPath))
                                        {
                                            Directory.CreateDirectory(destinationPath);
                                        }
                                    }
                                    else
                                    {
                                        SafeExtractEntry(entry, destinationPath);
                                    }
                                }
                            }
                        }
                    }
                }

                string exeFile = Path.Combine(targetInstallDir, AppExeName);
                // The name contains "uninstall", so running this copy puts Main into uninstall
                // mode through the file-name check, even without switches.
                string uninstallFile = Path.Combine(targetInstallDir, "uninstall.exe");

                try
                {
                    // This same executable serves as the uninstaller. A failed copy is ignored, so
                    // the install still finishes without uninstall.exe.
                    string selfLoc = Assembly.GetExecutingAssembly().Location;
                    if (File.Exists(selfLoc))
                    {
                        if (File.Exists(uninstallFile))
                        {
                            try { File.SetAttributes(uninstallFile, FileAttributes.Normal); } catch { }
                        }
                        File.Copy(selfLoc, uninstallFile, true);
                    }
                }
                catch { }

                try
                {
                    // Desktop shortcuts under the other names are removed so that only the
                    // nordanex.pk.lnk created below remains.
                    string[] oldDesktopShortcuts = new string[] {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR Desktop.lnk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR.lnk")
                    };
                    foreach (string s in oldDesktopShortcuts)
                    {
                        try { if (File.Exists(s)) File.Delete(s); } catch { }
                    }
                }
                catch { }

                try
                {
                    // The start menu folder named after AutoStartValueName is removed, because the
                    // shortcuts below go into a different folder.
                    string legacyStartMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AutoStartValueName);
                    if (Directory.Exists(legacyStartMenuDir))
                    {
                        Directory.Delete(legacyStartMenuDir, true);
                    }
                }
                catch { }

                string desktopShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "nordanex.pk.lnk");
                // ",0" selects the first icon embedded in the executable.
                CreateShortcut(desktopShortcutPath, exeFile, targetInstallDir, exeFile + ",0", "nordanex.pk Enterprise Desktop - Fiscal Invoicing & POS");

                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "nordanex.pk");
                if (!Directory.Exists(startMenuDir))
                {
                    Directory.CreateDirectory(startMenuDir);
                }

                string startMenuShortcutPath = Path.Combine(startMenuDir, "nordanex.pk.lnk");
                CreateShortcut(startMenuShortcutPath, exeFile, targetInstallDir, exeFile + ",0", "nordanex.pk Enterprise Desktop - Fiscal Invoicing & POS");

                string uninstShortcutPath = Path.Combine(startMenuDir, "Uninstall nordanex.pk.lnk");
                // The uninstall shortcut points at the uninstall.exe copy, which Main turns into
                // an uninstall because of its name.
                CreateShortcut(uninstShortcutPath, uninstallFile, targetInstallDir, uninstallFile + ",0", "Uninstall nordanex.pk Enterprise Desktop");

                // The registry is written after the files and shortcuts, so the InstallLocation it
                // records already holds AppExeName.
                RegisterUninstall(targetInstallDir, exeFile, uninstallFile);

                // Sweeps up the .old and .tmp files left by SafeExtractEntry.
                CleanupTempArtifacts(targetInstallDir);

                // The app is launched only if extraction actually produced the executable. A
                // failed launch does not change the exit code.
                if (shouldLaunch && File.Exists(exeFile))
                {
                    try
                    {
                        ProcessStartInfo psiLaunch = new ProcessStartInfo
                        {
                            FileName = exeFile,
                            WorkingDirectory = targetInstallDir,
                            UseShellExecute = true,
                            Verb = "open"
                        };
                        Process.Start(psiLaunch);
                    }
                    catch { }
                }
            }
            catch { exitCode = 1; }
            finally
            {
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Uses the WScript.Shell COM object late-bound through dynamic, so no interop reference is
        /// needed. If the ProgID is not registered or any call fails, no shortcut is made and no
        /// error is reported.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string iconLocation, string description)
        {
            try
            {
                Type wshShellType = Type.GetTypeFromProgID("WScript.Shell");
                if (wshShellType == null) return;

                dynamic shell = Activator.CreateInstance(wshShellType);
                // Nothing is written to disk until Save is called, and Save overwrites an existing
                // shortcut at the same path.
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = workingDir;
                shortcut.IconLocation = iconLocation;
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }

        /// <summary>
        /// First removes uninstall entries under the other key name and the HKLM copy of the main
        /// key, and runs a hidden PowerShell command that removes matching Appx packages. It then
        /// writes the per-user uninstall key that GetInstalledDir and IsExistingInstallation read.
        /// Every failure is swallowed.
        /// </summary>
        public static void RegisterUninstall(string installDir, string exePath, string uninstallerPath)
        {
            try
            {
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvriLix.DIFBRPKFBRDIGITALINVOICING", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvriLix.DIFBRPKFBRDIGITALINVOICING", false); } catch { }
                // Only the HKCU entry written below is kept, so the app appears once in the
                // installed programs list.
                try { Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyName, false); } catch { }

                try
                {
                    ProcessStartInfo delInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"Get-AppxPackage *NORDANEX* | Remove-AppxPackage -ErrorAction SilentlyContinue\"",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process delProc = Process.Start(delInfo);
                    if (delProc != null) 
                    {
                        // Waits at most 4 s. A slower PowerShell run keeps going on its own while
                        // registration continues.
                        delProc.WaitForExit(4000);
                    }
                }
                catch { }

                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(RegistryKeyName))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("DisplayName", AppName);
                        regKey.SetValue("DisplayVersion", AppVersion);
                        regKey.SetValue("Publisher", AppPublisher);
                        regKey.SetValue("InstallLocation", installDir);
                        regKey.SetValue("DisplayIcon", exePath + ",0");
                        // The uninstaller path is quoted for paths with spaces, and /uninstall
                        // sets uninstall mode in Main. The quiet form adds /silent, which Main
                        // maps to isSilent.
                        regKey.SetValue("UninstallString", "\"" + uninstallerPath + "\" /uninstall");
                        regKey.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" /uninstall /silent");
                        // Written as eight digits: year, month, day.
                        regKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));

                        // This default in KB is used when the folder is missing, empty, or cannot
                        // be measured.
                        long estimatedSizeKB = 120000;
                        try
                        {
                            if (Directory.Exists(installDir))
                            {
                                long totalSize = 0;
                                DirectoryInfo di = new DirectoryInfo(installDir);
                                foreach (FileInfo fi in di.EnumerateFiles("*", SearchOption.AllDirectories))
                                {
                                    totalSize += fi.Length;
                                }
                                if (totalSize > 0)
                                {
                                    // For example, 52,428,800 bytes divided by 1024 gives 51,200
                                    // KB.
                                    estimatedSizeKB = totalSize / 1024;
                                }
                            }
                        }
                        catch { }

                        // EstimatedSize is a DWORD in KB, so the value is cast to int.
                        regKey.SetValue("EstimatedSize", (int)estimatedSizeKB, RegistryValueKind.DWord);
                        regKey.SetValue("HelpLink", "https://portal.example");
                        regKey.SetValue("URLInfoAbout", "https://portal.example");
                        regKey.SetValue("URLUpdateInfo", "https://portal.example/downloads");
                        regKey.SetValue("Comments", "Official FBR Digital Invoicing & POS Omni-Platform Solution");
                        // NoModify and NoRepair hide the Change and Repair options for this entry
                        // in the installed programs list.
                        regKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        regKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Enabling writes the quoted executable path as the Run value, so Windows starts the app
        /// at logon. Disabling removes the value only when it exists, and any failure is ignored.
        /// </summary>
        public static void SetAutoStart(string exePath, bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AutoStartKeyName))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // Quoting keeps a path with spaces as one command when Windows runs it
                            // at logon.
                            key.SetValue(AutoStartValueName, "\"" + exePath + "\"");
                        }
                        else
                        {
                            if (key.GetValue(AutoStartValueName) != null)
                            {
                                key.DeleteValue(AutoStartValueName, false);
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
