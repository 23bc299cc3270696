/*
 * Runs the built installer as a child process under mono, with HOME set to a fresh temp folder,
 * then checks the files, registry value files and output it leaves behind. xUnit creates a new
 * class instance for each test, so each test gets its own folder, and Dispose deletes it. RunSetup
 * stores stdout and stderr in fields, so it must run before the assertions that read them. The
 * window test instead drives SetupForm in this process and points XDG_DATA_HOME at the same
 * per-test folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace AliceSetup.Tests
{
    // One class, so the tests run one at a time: the window test moves XDG_DATA_HOME of this process.
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets a unique
        /// folder, and FullName makes the path absolute.
        /// </summary>
        private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alice-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// RunSetup fills these; they hold null until it has run.
        /// </summary>
        private string _stdout, _stderr;

        /// <summary>
        /// Assertions compare exact strings against this path, for example the registered
        /// InstallLocation and the launched runtime's argument.
        /// </summary>
        private string InstallDir { get { return Path.Combine(_home, ".local", "share", "AliceDesk"); } }
        private string Runtime { get { return Path.Combine(InstallDir, "node_modules", "electron", "dist", "electron.exe"); } }

        /// <summary>
        /// Errors are swallowed so a failed cleanup cannot fail a test whose assertions already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_home, true); } catch { } }

        // The built installer under mono, with HOME in the temp folder; a started runtime shares its stdout.
        private int RunSetup(string args)
        {
            // The assembly path is quoted so a temp path with spaces stays one argument, while
            // args is appended as given.
            var si = new ProcessStartInfo("mono", "\"" + typeof(SetupForm).Assembly.Location + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            si.EnvironmentVariables["HOME"] = _home;
            // Removed so an inherited value cannot move the install away from the path InstallDir
            // expects.
            si.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process p = Process.Start(si))
            {
                // Both streams are read concurrently before the wait, because a full pipe buffer
                // would block the child and WaitForExit would time out.
                var outText = p.StandardOutput.ReadToEndAsync();
                var errText = p.StandardError.ReadToEndAsync();
                // The stream waits start only after the process exits, so the total bound is 95
                // seconds; stdout gets the longer wait because a launched runtime writes to the
                // same pipe.
                bool ended = p.WaitForExit(60000) && outText.Wait(30000) && errText.Wait(5000);
                // The child is killed before the assert throws, so a hung installer does not
                // outlive the test.
                if (!ended) p.Kill();
                Assert.True(ended, "setup did not end");
                _stdout = outText.Result;
                _stderr = errText.Result;
                return p.ExitCode;
            }
        }

        // Mono keeps HKCU under $HOME/.mono/registry, a folder a key in lower case.
        private string RegKey(string name)
        {
            return Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", name);
        }

        private string RegValue(string key, string name)
        {
            // XDocument.Load throws if the key folder or file is missing, so a missing key fails
            // the test instead of returning null.
            string file = Path.Combine(RegKey(key), "values.xml");
            XElement v = XDocument.Load(file).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name);
            // Null means the value name is absent, which the autostart theory relies on.
            return v == null ? null : v.Value;
        }

        [Fact]
        public void SilentInstallUnpacksRuntimeWithoutLaunching()
        {
            Assert.Equal(0, RunSetup("/s /nolaunch"));
            Assert.True(File.Exists(Runtime));
            Assert.DoesNotContain("electron stand-in", _stdout);
        }

        [Fact]
        public void SilentInstallFailureGoesToStderrWithExitCode1()
        {
            // The parent folder is created so that a plain file can sit at the install folder's
            // path, where creating the folder must fail.
            Directory.CreateDirectory(Path.GetDirectoryName(InstallDir));
            File.WriteAllText(InstallDir, "not a folder");
            Assert.Equal(1, RunSetup("--silent"));
            Assert.Contains("AliceDesk", _stderr);
        }

        [Fact]
        public void InstallLaunchesRuntimeWithInstallFolder()
        {
            Assert.Equal(0, RunSetup("/S"));
            // The runtime echoes its arguments, so this line shows it was started with the install
            // folder as its first argument.
            Assert.Contains("electron stand-in: " + InstallDir, _stdout);
        }

        [Fact]
        public void UpgradeEndsOldRuntimeDropsProgramFoldersAndKeepsUserData()
        {
            Directory.CreateDirectory(Path.Combine(InstallDir, "src"));
            Directory.CreateDirectory(Path.Combine(InstallDir, "data"));
            File.WriteAllText(Path.Combine(InstallDir, "src", "old.js"), "old");
            File.WriteAllText(Path.Combine(InstallDir, "data", "user.json"), "mine");
            string oldRuntime = Path.Combine(InstallDir, "electron");
            // A copy of sleep named electron inside the install folder stands for an old runtime
            // process that the installer has to end.
            File.Copy("/bin/sleep", oldRuntime);
            using (Process old = Process.Start(new ProcessStartInfo(oldRuntime, "60") { UseShellExecute = false }))
            {
                Assert.Equal(0, RunSetup("/s /nolaunch"));
                Assert.True(old.WaitForExit(10000), "the old runtime still runs");
            }
            Assert.False(Directory.Exists(Path.Combine(InstallDir, "src")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(InstallDir, "data", "user.json")));
            Assert.True(File.Exists(Runtime));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RegistersUninstallEntryAndRewritesOnlyAnExistingAutostart(bool hadAutostart)
        {
            // The run key starts with either the autostart name or an unrelated name, each with
            // the value "old".
            Directory.CreateDirectory(RegKey("run"));
            File.WriteAllText(Path.Combine(RegKey("run"), "values.xml"), "<values><value name=\""
                + (hadAutostart ? "com.normeto.astra" : "other") + "\" type=\"string\">old</value></values>");
            Assert.Equal(0, RunSetup("/s /nolaunch"));
            Assert.Equal(Program.AppVersion, RegValue("uninstall/alicedesk", "DisplayVersion"));
            Assert.Equal(InstallDir, RegValue("uninstall/alicedesk", "InstallLocation"));
            Assert.True(int.Parse(RegValue("uninstall/alicedesk", "EstimatedSize")) >= 1024);
            // An existing entry must be rewritten to the quoted runtime, the quoted folder and
            // --autostart, and a missing one must stay missing.
            Assert.Equal(hadAutostart ? "\"" + Runtime + "\" \"" + InstallDir + "\" --autostart" : null,
                RegValue("run", "com.normeto.astra"));
        }

        [Fact]
        public void WindowInstallFollowsProgressToFinish()
        {
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            SynchronizationContext oldContext = SynchronizationContext.Current;
            // This points the in-process install at _home, so it lands in InstallDir.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, ".local", "share"));
            // As under Application.Run, the install's continuation comes back to the UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new SetupForm(true))
                {
                    form.Show();
                    Button install = form.Controls.OfType<Button>().Single(b => b.Text == "立即安装");
                    install.PerformClick();
                    // Close takes the same FormClosing path as the title-bar close, which waits for the install.
                    form.Close();
                    Stopwatch clock = Stopwatch.StartNew();
                    // Messages are pumped so continuations posted to the context can run; after 60
                    // seconds the loop gives up and the asserts report the state.
                    while (install.Text != "完成" && clock.Elapsed < TimeSpan.FromSeconds(60)) { Application.DoEvents(); Thread.Sleep(20); }
                    Assert.False(form.IsDisposed, "the window closed during the install");
                    Assert.Equal("完成", install.Text);
                    Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("安装完成"));
                    // The progress track is the only panel with exactly one child, and a fill as
                    // wide as the track means it reached the end.
                    Panel track = form.Controls.OfType<Panel>().Single(p => p.Controls.Count == 1);
                    Assert.Equal(track.Width, track.Controls[0].Width);
                    Assert.True(File.Exists(Runtime));
                }
            }
            finally
            {
                // Both values are restored so later tests in this process see the original state.
                SynchronizationContext.SetSynchronizationContext(oldContext);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            }
        }
    }
}
