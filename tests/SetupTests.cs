/*
 * Exercises the Setup program end to end and checks what it leaves behind. The wizard runs in this
 * process on a UI thread of its own, and the tests drive it through its private fields by
 * reflection. Silent, update and uninstall runs start Setup as a separate Mono process, and the
 * tests check its exit code. Results are read from the install folder, compared against the
 * embedded AppPayload zip, and from the per-user uninstall key and Run value. Waits use polling
 * with deadlines, so a dialog or process that never ends fails its test instead of stalling the
 * run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share Mono's registry under $HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldaLor.Tests
{
    /// <summary>
    /// Each test starts and ends with no DI-FBR uninstall key and no DI-FBR Run value, and works in
    /// a temporary folder of its own. Setup processes run from a scratch folder inside it, because
    /// the Start Menu folder resolves under the working folder here.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, and xUnit builds a new instance
        /// for each test, so every test gets a fresh folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string scratch;

        public SetupTests()
        {
            scratch = Path.Combine(temp, "scratch");
            Directory.CreateDirectory(scratch);
            // Clearing at the start removes entries left by an earlier run that ended before its
            // Dispose.
            ClearRegistry();
        }

        public void Dispose()
        {
            ClearRegistry();
            // Deletion errors are swallowed, so a file still held open cannot turn a passing test
            // into a failure.
            try { Directory.Delete(temp, true); } catch { }
        }

        [Fact]
        public void WizardInstallsIntoTheChosenFolder()
        {
            // The space in the folder name checks that the quoted Run value keeps the path whole.
            string dir = Path.Combine(temp, "Wizard App");
            string cwd = Environment.CurrentDirectory;
            // The wizard runs inside this test process, so the process-wide working folder is
            // switched here and restored in finally, even when an assertion throws.
            Environment.CurrentDirectory = scratch;
            try
            {
                SetupWizardForm wizard = StartWizard();
                // Click posts with BeginInvoke and returns at once. The Do that follows goes
                // through the same UI queue, so it runs only after the click has been handled.
                Click(wizard, "btnNext");
                Do(wizard, () =>
                {
                    // The License page's first line lies between the header and the bottom bar.
                    Rectangle header = OnScreen(Get<Panel>(wizard, "headerPanel"));
                    Rectangle bottom = OnScreen(Get<Panel>(wizard, "bottomBar"));
                    // pagePanels[1] is the License page, and its first child is the line checked
                    // here.
                    Rectangle instruction = OnScreen(Get<Panel[]>(wizard, "pagePanels")[1].Controls[0]);
                    // Screen coordinates let controls with different parents be compared.
                    Assert.True(instruction.Top >= header.Bottom && instruction.Bottom <= bottom.Top, "License instruction is covered: " + instruction);
                });
                Click(wizard, "btnNext");
                Do(wizard, () => Get<TextBox>(wizard, "txtDestination").Text = dir);
                Click(wizard, "btnNext");
                Do(wizard, () => Get<CheckBox>(wizard, "chkAutoStart").Checked = true);
                Click(wizard, "btnNext");
                Click(wizard, "btnNext");
                // Closing the window while the install runs is held back.
                Do(wizard, wizard.Close);
                // Index 6 is the Finished page, and 60 seconds covers the install itself. Reaching
                // it after the Close request shows the window stayed open.
                Assert.True(Until(() => Get<int>(wizard, "currentPageIndex") == 6, 60), "the Finished page was not reached");
                // The launch box is cleared so that Finish only closes the wizard.
                Do(wizard, () => Get<CheckBox>(wizard, "chkLaunchOnFinish").Checked = false);
                Click(wizard, "btnNext");
                Assert.True(Until(() => wizard.IsDisposed, 10), "Finish did not close the wizard");
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }

            // These checks run after finally, with the working folder restored. The chosen folder
            // must hold the payload and uninstall.exe, and the auto-start choice must produce a
            // quoted Run value.
            AssertPayloadIn(dir);
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
            Assert.Equal(dir, UninstallValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(dir, Program.AppExeName) + "\"", RunValue());
        }

        [Fact]
        public void LicenseAndDestinationPagesHoldBackNext()
        {
            SetupWizardForm wizard = StartWizard();
            Click(wizard, "btnNext");
            Do(wizard, () =>
            {
                Button next = Get<Button>(wizard, "btnNext");
                // PerformClick on a radio button also checks it, so Next reacts as it would to a
                // user's click.
                Get<RadioButton>(wizard, "rbDoNotAccept").PerformClick();
                Assert.False(next.Enabled);
                Get<RadioButton>(wizard, "rbAccept").PerformClick();
                Assert.True(next.Enabled);
            });

            Click(wizard, "btnNext");
            // A path of only spaces must be refused. Next shows an Invalid Path box and the wizard
            // stays on the Destination page, index 2.
            Do(wizard, () => Get<TextBox>(wizard, "txtDestination").Text = "  ");
            Click(wizard, "btnNext");
            Answer("Invalid Path", "OK");
            // The page index is read only after Answer has dismissed the box, once the click
            // handler has returned.
            Assert.Equal(2, Get<int>(wizard, "currentPageIndex"));
            Do(wizard, wizard.Close);
        }

        [Fact]
        public void CancelClosesSetupOnYes()
        {
            SetupWizardForm wizard = StartWizard();
            Click(wizard, "btnCancel");
            // The form closes on its own thread, so disposal is polled rather than assumed.
            Answer("Exit Setup", "Yes");
            Assert.True(Until(() => wizard.IsDisposed, 10), "Setup did not close");
        }

        [Fact]
        public void ExistingInstallationIsTheRegisteredFolderHoldingTheApp()
        {
            // IsExistingInstallation must report the InstallLocation folder only while that folder
            // holds the app exe.
            string dir = RegisteredInstallation();
            string detected;
            Assert.True(Program.IsExistingInstallation(out detected));
            Assert.Equal(dir, detected);

            File.Delete(Path.Combine(dir, Program.AppExeName));
            // Only the out value matters here: once the exe is gone, the registered folder must no
            // longer be detected.
            Program.IsExistingInstallation(out detected);
            Assert.NotEqual(dir, detected);
        }

        [Fact]
        public void AutomaticUpdateRefreshesTheInstallationAndClosesByItself()
        {
            string dir = RegisteredInstallation();
            // The .old suffix is one that CleanupTempArtifacts removes (see the test below), so
            // the update run must clear it.
            string leftover = Path.Combine(dir, "flutter_windows.dll.3f9a0c1b.old");
            File.WriteAllText(leftover, "");

            // /update /nolaunch must finish without input and exit with 0, and it must overwrite
            // the older exe with the payload.
            Assert.Equal(0, RunSetup(typeof(Program).Assembly.Location, "/update /nolaunch"));

            AssertPayloadIn(dir);
            Assert.False(File.Exists(leftover));
        }

        [Fact]
        public void SilentInstallPutsTheFilesInPlaceAndRegistersThem()
        {
            string dir = Path.Combine(temp, "App Dir");
            Assert.Equal(0, RunSetup(typeof(Program).Assembly.Location, "/silent \"/dir=" + dir + "\""));

            AssertPayloadIn(dir);
            // EstimatedSize is expected in whole KiB, truncated. For example, 2,500,000 bytes
            // gives 2441.
            long size = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            Assert.Equal("2.4.157", UninstallValue("DisplayVersion"));
            Assert.Equal(dir, UninstallValue("InstallLocation"));
            // The uninstaller path is quoted so spaces in the folder survive, with /uninstall
            // after it.
            Assert.Equal("\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall", UninstallValue("UninstallString"));
            Assert.Equal((int)(size / 1024), UninstallValue("EstimatedSize"));

            // A payload file that cannot be written ends the install with an error code.
            string blocked = Path.Combine(temp, "Blocked");
            // A directory under the exe's name occupies the exe's path, so writing that payload
            // file fails and Setup must exit with 1.
            Directory.CreateDirectory(Path.Combine(blocked, Program.AppExeName));
            Assert.Equal(1, RunSetup(typeof(Program).Assembly.Location, "/silent \"/dir=" + blocked + "\""));
        }

        [Fact]
        public void SilentUninstallRemovesTheFolderAndTheRegistration()
        {
            string dir = Path.Combine(temp, "App Dir");
            Assert.Equal(0, RunSetup(typeof(Program).Assembly.Location, "/silent \"/dir=" + dir + "\""));
            // Auto start is set directly so the uninstall also has a Run value to remove.
            Program.SetAutoStart(Path.Combine(dir, Program.AppExeName), true);

            // The uninstaller exits with 0, but its removal is polled for up to 30 seconds. The
            // folder, key and Run value may be gone only after that process has closed.
            Assert.Equal(0, RunSetup(Path.Combine(dir, "uninstall.exe"), "/silent"));

            Assert.True(Until(() => !Directory.Exists(dir) && UninstallValue("InstallLocation") == null && RunValue() == null, 30),
                "the uninstall did not finish");
        }

        [Fact]
        public void CleanupTempArtifactsRemovesOnlyOldAndTmpFiles()
        {
            string sub = Path.Combine(temp, "app", "data");
            Directory.CreateDirectory(sub);
            foreach (string name in new[] { "a.dll.old", "b.tmp", "keep.dat" })
            {
                File.WriteAllText(Path.Combine(sub, name), "");
            }

            Program.CleanupTempArtifacts(Path.Combine(temp, "app"));

            // Only the nested data folder is checked. This shows the cleanup searches subfolders
            // and keeps files with other extensions.
            Assert.Equal(new[] { "keep.dat" }, Directory.GetFiles(sub).Select(Path.GetFileName));
        }

        [Fact]
        public void SetAutoStartWritesTheQuotedPathAndRemovesIt()
        {
            string exe = Path.Combine(temp, "My App", Program.AppExeName);
            Program.SetAutoStart(exe, true);
            // The path is written wrapped in quotes, so spaces as in "My App" stay in one path.
            Assert.Equal("\"" + exe + "\"", RunValue());
            Program.SetAutoStart(exe, false);
            Assert.Null(RunValue());
        }

        /// <summary>
        /// Sets up an earlier install the way these tests need it: a folder with a text file under
        /// the app exe's name, and only InstallLocation set in the uninstall key.
        /// </summary>
        private string RegisteredInstallation()
        {
            string dir = Path.Combine(temp, "Installed");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Program.AppExeName), "an older build");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.RegistryKeyName))
            {
                key.SetValue("InstallLocation", dir);
            }
            return dir;
        }

        /// <summary>Every file of the embedded payload stands in the folder, as large as in the zip.</summary>
        private static void AssertPayloadIn(string dir)
        {
            // The payload is read from the Setup assembly's own resources, and the app exe must
            // sit at the zip's root.
            using (Stream payload = typeof(Program).Assembly.GetManifestResourceStream("AppPayload"))
            using (ZipArchive zip = new ZipArchive(payload))
            {
                Assert.Contains(zip.Entries, e => e.FullName == Program.AppExeName);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    FileInfo file = new FileInfo(Path.Combine(dir, entry.FullName));
                    Assert.True(file.Exists, file.FullName + " is missing");
                    // entry.Length is the uncompressed size, so it compares directly with the file
                    // on disk.
                    Assert.Equal(entry.Length, file.Length);
                }
            }
        }

        /// <summary>
        /// Runs a setup exe with Mono as its own process from the scratch folder, with the cmd.exe
        /// stand-in on PATH, and returns its exit code once it has closed by itself.
        /// </summary>
        private int RunSetup(string exe, string arguments)
        {
            // The exe path is quoted so that a path with spaces, such as one in "App Dir", reaches
            // Mono as one argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = scratch
            };
            // The repository's stubs folder is put ahead of the inherited PATH, so programs Setup
            // starts by name are looked up there first.
            psi.EnvironmentVariables["PATH"] = Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
            using (Process process = Process.Start(psi))
            {
                // The 60-second limit turns a Setup that waits for input into a failed test
                // instead of a hang.
                Assert.True(process.WaitForExit(60000), exe + " " + arguments + " did not close by itself");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Climbs from the test binaries' folder until a parent holds a stubs folder, so the tests
        /// must run from inside the repository.
        /// </summary>
        private static string RepositoryRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// The condition is checked at least once and then every 50 ms. The method returns true as
        /// soon as it holds, and false once a check after the deadline still fails.
        /// </summary>
        private static bool Until(Func<bool> done, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Opens the wizard as Main does when nothing is installed, on a thread of its own with its
        /// own message loop, so that a message box it shows fails the test instead of stopping it.
        /// </summary>
        private static SetupWizardForm StartWizard()
        {
            // wizard is assigned on the UI thread. The Shown event means its handle exists before
            // the test thread calls Invoke or BeginInvoke.
            SetupWizardForm wizard = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread ui = new Thread(() =>
            {
                wizard = new SetupWizardForm(null);
                wizard.Shown += (s, e) => shown.Set();
                Application.Run(wizard);
            });
            // A background thread cannot keep the test process alive if a wizard is left open.
            // WinForms needs the STA apartment.
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(30000), "the wizard did not open");
            return wizard;
        }

        private static void Do(Control control, Action action)
        {
            // Invoke blocks until the action has run on the UI thread and rethrows its exception
            // here, so assertions inside an action fail the test.
            control.Invoke(action);
        }

        private static void Click(SetupWizardForm wizard, string button)
        {
            // BeginInvoke is used because a click can open a modal box; Invoke would block until
            // that box closed.
            wizard.BeginInvoke(new Action(() => Get<Button>(wizard, button).PerformClick()));
        }

        /// <summary>Waits for the message box with this caption and clicks one of its buttons.</summary>
        private static void Answer(string caption, string button)
        {
            Form box = null;
            // Open forms are searched by caption for up to 10 seconds.
            Assert.True(Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption)) != null, 10), "no " + caption + " box");
            // Ampersands mark access keys and are removed, so "&Yes" matches "Yes".
            Do(box, () => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick());
        }

        private static T Get<T>(SetupWizardForm wizard, string field)
        {
            // Reads private instance fields. A misspelt field name makes GetField return null, and
            // the call then throws.
            return (T)typeof(SetupWizardForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        }

        private static Rectangle OnScreen(Control control)
        {
            // Converts the client area to screen coordinates so that controls inside different
            // panels can be compared.
            return control.RectangleToScreen(control.ClientRectangle);
        }

        private static object UninstallValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Program.RegistryKeyName))
            {
                // A missing key gives null, so a removed registration reads the same as an absent
                // value.
                return key?.GetValue(name);
            }
        }

        private static object RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Program.AutoStartKeyName))
            {
                return key?.GetValue(Program.AutoStartValueName);
            }
        }

        private static void ClearRegistry()
        {
            // Passing false makes each delete a no-op when the key or value is missing. The Run
            // key is created if absent so that DeleteValue has a key to work on.
            Registry.CurrentUser.DeleteSubKeyTree(Program.RegistryKeyName, false);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Program.AutoStartKeyName))
            {
                run.DeleteValue(Program.AutoStartValueName, false);
            }
        }
    }
}
