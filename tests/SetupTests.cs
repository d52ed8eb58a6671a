/*
 * Tests of the setup program. The silent runs start the built AudioLabSetup.exe under Mono in a
 * child process whose HOME is a temporary folder, so its install folder and its registry
 * (~/.mono/registry) stay there. The window runs in this process: Mono reads HOME once at start,
 * so only the install folder (XDG_DATA_HOME) moves to a temporary folder, and the uninstall key
 * the install writes to this user's registry is removed again by the uninstall that follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AudioLabSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioLab.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// The folder the setup assembly was built into, where AudioLab.exe and AudioLabSetup.exe
        /// are expected side by side.
        /// </summary>
        private static string BuildDir
        {
            // CodeBase, not Location: the runner may load assemblies from a shadow copy.
            get { return Path.GetDirectoryName(new Uri(typeof(Setup).Assembly.CodeBase).LocalPath); }
        }

        private static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "audiolab-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void RunSetup(string home, string args)
        {
            // The exe path is quoted so that a build folder containing spaces stays one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildDir, "AudioLabSetup.exe") + "\" " + args);
            psi.UseShellExecute = false;
            // Setting HOME and removing both XDG variables makes the child put its install folder
            // and registry under the temporary home, whatever this process has set.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(psi))
            {
                // A hung setup is killed after 60 seconds, so the test fails instead of blocking
                // the run.
                bool exited = p.WaitForExit(60000);
                if (!exited) p.Kill();
                Assert.True(exited, "setup did not exit");
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>Mono keeps each key as a folder with a values.xml of its values.</summary>
        private static string FindUninstallValues(string home)
        {
            // Walks every values.xml under the user's registry and takes the first whose folder is
            // named AudioLab and whose path contains "uninstall", ignoring case. Returns null when
            // none matches, including when the registry folder was never made.
            string root = Path.Combine(home, ".mono/registry/CurrentUser");
            if (!Directory.Exists(root)) return null;
            foreach (string file in Directory.GetFiles(root, "values.xml", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(Path.GetDirectoryName(file)).Equals("AudioLab", StringComparison.OrdinalIgnoreCase) &&
                    file.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0) return file;
            }
            return null;
        }

        [Fact]
        public void SilentInstallThenSilentUninstall()
        {
            string home = NewTempDir();
            try
            {
                RunSetup(home, "--silent");
                // Where a silent install under that HOME is expected to land.
                string installDir = Path.Combine(home, ".local/share/Programs/AudioLab");
                // Compares bytes, so a stale or partial copy fails.
                Assert.Equal(File.ReadAllBytes(Path.Combine(BuildDir, "AudioLab.exe")),
                    File.ReadAllBytes(Path.Combine(installDir, "AudioLab.exe")));
                Assert.True(File.Exists(Path.Combine(installDir, "AudioLabSetup.exe")));

                string values = FindUninstallValues(home);
                Assert.NotNull(values);
                var xml = new System.Xml.XmlDocument();
                xml.Load(values);
                Func<string, string> value = delegate(string name)
                {
                    // Each registry value is a value element with a name attribute. A missing one
                    // yields null, so the Assert below reports it instead of this lookup throwing.
                    var node = xml.SelectSingleNode("/values/value[@name='" + name + "']");
                    return node == null ? null : node.InnerText;
                };
                Assert.Equal("AudioLab", value("DisplayName"));
                Assert.Equal("1.0.0", value("DisplayVersion"));
                Assert.Equal(installDir, value("InstallLocation"));
                // EstimatedSize must parse as an integer above zero. A missing value makes
                // int.Parse throw ArgumentNullException.
                Assert.True(int.Parse(value("EstimatedSize")) > 0);
                string setupPath = Path.Combine(installDir, "AudioLabSetup.exe");
                // Both uninstall commands point at the installed copy of setup, not the one in the
                // build folder.
                Assert.Equal("\"" + setupPath + "\" --uninstall", value("UninstallString"));
                Assert.Equal("\"" + setupPath + "\" --uninstall --silent", value("QuietUninstallString"));

                // Passes "/s" in place of "--silent", so this also expects setup to accept that
                // spelling. Afterwards, both the folder and its uninstall key must be gone.
                RunSetup(home, "--uninstall /s");
                Assert.False(Directory.Exists(installDir));
                Assert.Null(FindUninstallValues(home));
            }
            finally { Directory.Delete(home, true); }
        }

        /// <summary>
        /// Reads a private instance field of the form by name, so the tests can inspect controls
        /// the form does not expose.
        /// </summary>
        private static T Field<T>(SetupForm form, string name)
        {
            return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Clicks the primary button and pumps messages until the worker has reported back.</summary>
        private static void RunForm(SetupForm form)
        {
            form.Show();
            // PerformClick starts the run, and Close then arrives while it is still going.
            Field<Button>(form, "_primary").PerformClick();
            // As the title-bar close button does while the run goes on: the window stays.
            form.Close();
            // The form must refuse to close mid-run, so it is not disposed.
            Assert.False(form.IsDisposed);
            var watch = Stopwatch.StartNew();
            // Pumps the message loop until the primary button is enabled again or 30 seconds pass.
            // This thread is busy in the loop, so the form's controls only update while DoEvents
            // runs.
            while (!Field<Button>(form, "_primary").Enabled && watch.ElapsedMilliseconds < 30000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // One more pass handles anything queued just before the button was enabled.
            Application.DoEvents();
        }

        [Fact]
        public void WindowInstallsThenUninstalls()
        {
            string data = NewTempDir();
            // Points Setup.InstallDir into the temporary folder for both the install and the
            // uninstall.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                // false asks for an install and true, below, for an uninstall, judging by the
                // texts each run expects.
                using (var form = new SetupForm(false))
                {
                    RunForm(form);
                    // A finished run leaves the bar at 100, shows the completion text, and
                    // relabels the buttons for closing and launching the app.
                    Assert.Equal(100, Field<ProgressBar>(form, "_progress").Value);
                    Assert.Equal("설치가 완료되었습니다", Field<Label>(form, "_status").Text);
                    Assert.Equal("닫기", Field<Button>(form, "_primary").Text);
                    Assert.Equal("앱 실행", Field<Button>(form, "_secondary").Text);
                    Assert.True(File.Exists(Setup.InstalledExe));
                    Assert.True(Setup.IsInstalled);
                }
                // Runs against the same XDG_DATA_HOME, so it removes what the install just made.
                using (var form = new SetupForm(true))
                {
                    RunForm(form);
                    Assert.Equal(100, Field<ProgressBar>(form, "_progress").Value);
                    Assert.Equal("제거가 완료되었습니다", Field<Label>(form, "_status").Text);
                    Assert.Equal("닫기", Field<Button>(form, "_primary").Text);
                    Assert.False(Directory.Exists(Setup.InstallDir));
                    Assert.False(Setup.IsInstalled);
                }
            }
            finally
            {
                // Cleared before the folder is deleted, so later tests no longer see it.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void WindowShowsErrorWhenFolderCannotBeCreated()
        {
            string data = NewTempDir();
            // A file where a folder must go makes Directory.CreateDirectory fail, even as root.
            File.WriteAllText(Path.Combine(data, "blocker"), "");
            // XDG_DATA_HOME names the file itself, so creating the install folder beneath it
            // fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(data, "blocker"));
            try
            {
                using (var form = new SetupForm(false))
                {
                    RunForm(form);
                    // A failure shows a status starting with the error prefix, re-enables both
                    // buttons, and sets the primary button back to its install text.
                    Assert.StartsWith("오류: ", Field<Label>(form, "_status").Text);
                    Assert.True(Field<Button>(form, "_primary").Enabled);
                    Assert.True(Field<Button>(form, "_secondary").Enabled);
                    Assert.Equal("설치", Field<Button>(form, "_primary").Text);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Directory.Delete(data, true);
            }
        }
    }
}
