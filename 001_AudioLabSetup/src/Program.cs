/*
 * Installs or removes a per-user copy of the app under the user's local application data folder,
 * either headless or through a dark-themed window. Main reads the switches, then either calls
 * Setup.Install or Setup.Uninstall directly with no progress callback, or shows SetupForm, which
 * runs the same calls on a background thread and sends each (percent, message) report back to the
 * UI thread. Setup works out every path from the current user's special folders on each access and
 * keeps no mutable state. Most of its steps swallow their own failures, so only a missing embedded
 * payload, a failed folder creation or a failed file copy reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyVersion("1.0.0.0")]

namespace AudioLabSetup
{
    internal static class Setup
    {
        public const string AppName = "AudioLab";
        public const string Version = "1.0.0";
        public const string Publisher = "AudioLab";
        public const string ExeName = "AudioLab.exe";
        public const string SetupName = "AudioLabSetup.exe";
        public const string UninstallKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AudioLab";

        /// <summary>
        /// Worked out again on every access, e.g. the local application data folder plus
        /// Programs\AudioLab, so it always follows the user running the process.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                string local = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(Path.Combine(local, "Programs"), "AudioLab");
            }
        }

        public static string InstalledExe
        {
            get { return Path.Combine(InstallDir, ExeName); }
        }

        public static string StartMenuShortcut
        {
            get
            {
                string programs = Environment.GetFolderPath(
                    Environment.SpecialFolder.Programs);
                return Path.Combine(programs, "AudioLab.lnk");
            }
        }

        public static string DesktopShortcut
        {
            get
            {
                string desktop = Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);
                return Path.Combine(desktop, "AudioLab.lnk");
            }
        }

        /// <summary>
        /// Both the uninstall registry key and the installed executable must exist. A registry
        /// error counts as not installed rather than being thrown.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
                    {
                        return key != null && File.Exists(InstalledExe);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: folder, app payload, setup copy, shortcuts, then registry.
        /// The uninstall entry is written last, so the size it records comes from the executable
        /// that was just written. Reported percentages go 5, 20, 55, 70, 88, 100.
        /// </summary>
        public static void Install(bool desktopShortcut, Action<int, string> progress)
        {
            Report(progress, 5, "준비 중…");
            Directory.CreateDirectory(InstallDir);

            Report(progress, 20, "앱 파일 설치 중…");
            WritePayload(ExeName);

            Report(progress, 55, "제거 프로그램 등록 중…");
            string selfPath = Application.ExecutablePath;
            string installedSetup = Path.Combine(InstallDir, SetupName);
            // When setup already runs from the install folder, the copy is skipped, because
            // copying a running file onto itself would fail. Case is ignored because Windows paths
            // are case-insensitive.
            if (!string.Equals(selfPath, installedSetup,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Clears a read-only attribute on an earlier copy first. File.Copy can still throw
                // here, and that aborts the whole install.
                TryDelete(installedSetup);
                File.Copy(selfPath, installedSetup, true);
            }

            Report(progress, 70, "바로 가기 만드는 중…");
            CreateShortcut(StartMenuShortcut, InstalledExe);
            if (desktopShortcut)
            {
                CreateShortcut(DesktopShortcut, InstalledExe);
            }
            else
            {
                // With the option off, a desktop shortcut left by an earlier install is removed,
                // so the result matches the current choice.
                TryDelete(DesktopShortcut);
            }

            Report(progress, 88, "레지스트리 등록 중…");
            WriteUninstallEntry();

            Report(progress, 100, "설치 완료");
        }

        /// <summary>
        /// The running app is stopped first so its executable is no longer locked when the files
        /// are deleted. Every step ignores its own failures, so uninstall always reaches 100.
        /// </summary>
        public static void Uninstall(Action<int, string> progress)
        {
            Report(progress, 10, "실행 중인 앱 종료…");
            StopRunningApp();

            Report(progress, 35, "바로 가기 삭제…");
            TryDelete(StartMenuShortcut);
            TryDelete(DesktopShortcut);

            Report(progress, 55, "레지스트리 정리…");
            try
            {
                // Passing false means a missing key raises no error, so running uninstall twice is
                // harmless.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
            }
            catch
            {
            }

            Report(progress, 75, "파일 삭제…");
            // Only these names are deleted. Any other file or subfolder left in the folder sends
            // ScheduleFolderRemoval down its recursive PowerShell path.
            string[] files = { ExeName, SetupName, "AudioLab-x86.exe", "AudioLab-x64.exe" };
            foreach (string name in files)
            {
                TryDelete(Path.Combine(InstallDir, name));
            }

            Report(progress, 92, "폴더 정리…");
            ScheduleFolderRemoval(InstallDir);

            Report(progress, 100, "제거 완료");
        }

        /// <summary>
        /// The resource is always looked up under ExeName. The parameter only names the file
        /// written into InstallDir.
        /// </summary>
        private static void WritePayload(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(ExeName))
            {
                // The only failure in this class that is raised on purpose. Install stops before
                // shortcuts or registry values are created.
                if (stream == null) throw new InvalidOperationException("installed payload is missing");
                string target = Path.Combine(InstallDir, fileName);
                // Removing the old file first clears any read-only attribute that would make
                // File.Create fail.
                TryDelete(target);
                using (FileStream file = File.Create(target))
                {
                    stream.CopyTo(file);
                }
            }
        }

        /// <summary>
        /// Binds late to the WScript.Shell COM object through its ProgID, so no interop assembly is
        /// needed. If the ProgID is missing or any call fails, no shortcut is made and no error is
        /// raised.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                object shortcut = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell,
                    new object[] { shortcutPath });
                Type t = shortcut.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                    null, shortcut, new object[] { targetPath });
                t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                    null, shortcut, new object[] { InstallDir });
                // The ",0" suffix picks the first icon embedded in the target executable.
                t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty,
                    null, shortcut, new object[] { targetPath + ",0" });
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty,
                    null, shortcut, new object[] { "AudioLab - audio and microphone control" });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod,
                    null, shortcut, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Written under HKEY_CURRENT_USER, which lists the app for this user only and needs no
        /// elevation.
        /// </summary>
        private static void WriteUninstallEntry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
                {
                    if (key == null) return;
                    string setupPath = Path.Combine(InstallDir, SetupName);
                    int sizeKb = 0;
                    try
                    {
                        var fi = new FileInfo(InstalledExe);
                        // Integer division truncates, e.g. 2,500,000 bytes gives 2441 KB. A
                        // missing file leaves 0.
                        if (fi.Exists) sizeKb = (int)(fi.Length / 1024);
                    }
                    catch
                    {
                    }

                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", Publisher);
                    key.SetValue("DisplayIcon", InstalledExe + ",0");
                    key.SetValue("InstallLocation", InstallDir);
                    key.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
                    // These two flags hide the modify and repair options in the installed-programs
                    // list, leaving only uninstall.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The path is quoted so a profile folder with spaces still parses as one
                    // argument.
                    key.SetValue("UninstallString",
                        string.Format("\"{0}\" --uninstall", setupPath));
                    key.SetValue("QuietUninstallString",
                        string.Format("\"{0}\" --uninstall --silent", setupPath));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches processes by name, then keeps only those whose main module path equals the
        /// installed executable, so same-named programs elsewhere are left running.
        /// </summary>
        private static void StopRunningApp()
        {
            try
            {
                Process[] running = Process.GetProcessesByName("AudioLab");
                foreach (Process process in running)
                {
                    try
                    {
                        try
                        {
                            // Reading MainModule can throw, for example when access is denied. The
                            // inner catch then skips just that process.
                            string path = process.MainModule.FileName;
                            if (!string.Equals(path, InstalledExe,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            process.CloseMainWindow();
                            // Asks the app to close politely first, then waits up to three seconds
                            // before forcing it to end.
                            if (!process.WaitForExit(3000)) process.Kill();
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the continue for non-matching processes,
                        // so each Process handle is released.
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty folder is deleted right away. Anything else, subfolders included, is handed to
        /// PowerShell, and Process.Start returns without waiting for it.
        /// </summary>
        private static void ScheduleFolderRemoval(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return;
                if (Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    Directory.Delete(folder, false);
                    return;
                }

                // Ask a detached PowerShell instance to remove the folder once this process (the
                // installer itself, whose window may stay open for a while) has exited and released
                // its file handle. The folder goes in through the environment, so no quoting applies.
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Wait-Process -Id " +
                    Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                    "Remove-Item -LiteralPath $env:AUDIOLAB_REMOVE -Recurse -Force\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                psi.EnvironmentVariables["AUDIOLAB_REMOVE"] = folder;
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swallows every failure, including locked files. Callers go on even when a file remains.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null callback, as used by silent mode, turns progress reporting off.
        /// </summary>
        private static void Report(Action<int, string> progress, int percent, string message)
        {
            if (progress != null) progress(percent, message);
        }

        /// <summary>
        /// Runs the app through the shell, so it starts as its own process, independent of setup.
        /// </summary>
        public static void Launch()
        {
            try
            {
                if (File.Exists(InstalledExe))
                {
                    Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One window serves both modes. The primary button's label doubles as its state: after a run
    /// it shows the close label, and a click then closes the form instead of starting another run.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        private static readonly Color BgTop = Color.FromArgb(10, 15, 30);
        private static readonly Color BgBottom = Color.FromArgb(22, 18, 53);
        private static readonly Color Accent = Color.FromArgb(139, 92, 246);
        private static readonly Color TextPrimary = Color.FromArgb(248, 250, 252);
        private static readonly Color TextMuted = Color.FromArgb(150, 160, 190);

        private readonly Label _status;
        private readonly ProgressBar _progress;
        private readonly Button _primary;
        private readonly Button _secondary;
        private readonly CheckBox _desktop;
        private readonly bool _uninstallMode;
        /// <summary>
        /// Set while a worker thread runs, so repeated clicks cannot start a second install or
        /// uninstall.
        /// </summary>
        private bool _busy;

        public SetupForm(bool uninstallMode)
        {
            _uninstallMode = uninstallMode;
            Text = uninstallMode ? "AudioLab 제거" : "AudioLab 설치";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 330);
            BackColor = BgTop;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9.5f);

            var title = new Label();
            title.Text = uninstallMode ? "AudioLab 제거" : "AudioLab 설치";
            title.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
            title.ForeColor = TextPrimary;
            title.SetBounds(28, 26, 500, 40);

            var sub = new Label();
            sub.Text = uninstallMode
                ? "설치된 파일과 바로 가기, 레지스트리 항목을 제거합니다."
                : "오디오 · 마이크 제어 앱을 이 PC에 설치합니다.";
            sub.ForeColor = TextMuted;
            sub.SetBounds(30, 68, 500, 22);

            var pathLabel = new Label();
            pathLabel.Text = Setup.InstallDir;
            pathLabel.ForeColor = Color.FromArgb(120, 130, 160);
            pathLabel.SetBounds(30, 96, 500, 22);

            _desktop = new CheckBox();
            _desktop.Text = "바탕 화면 바로 가기 만들기";
            _desktop.ForeColor = TextPrimary;
            _desktop.FlatStyle = FlatStyle.Flat;
            _desktop.SetBounds(30, 130, 300, 24);
            _desktop.Checked = true;
            // Hidden in uninstall mode. OnPrimaryClick checks Visible to decide whether to disable
            // it.
            _desktop.Visible = !uninstallMode;

            _progress = new ProgressBar();
            _progress.SetBounds(30, 176, 500, 8);
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Maximum = 100;
            _progress.Value = 0;

            _status = new Label();
            _status.Text = uninstallMode ? "제거할 준비가 되었습니다" : "설치할 준비가 되었습니다";
            _status.ForeColor = TextMuted;
            _status.SetBounds(30, 192, 500, 22);

            _primary = MakeButton(uninstallMode ? "제거" : "설치", true);
            _primary.SetBounds(272, 258, 128, 40);
            _primary.Click += OnPrimaryClick;

            _secondary = MakeButton(uninstallMode ? "닫기" : "취소", false);
            _secondary.SetBounds(410, 258, 120, 40);
            // Closes the form at any time the button is enabled. It is disabled while a run is in
            // progress.
            _secondary.Click += delegate { Close(); };
            // The title-bar close button cannot end a run either: the worker reports back to this
            // form, and a background thread would be cut off with the process.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };

            Controls.AddRange(new Control[] { title, sub, pathLabel, _desktop, _progress, _status, _primary, _secondary });
        }

        private static Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = primary ? 0 : 1, BorderColor = Color.FromArgb(70, 78, 110) },
                BackColor = primary ? Accent : Color.FromArgb(32, 34, 58),
                ForeColor = primary ? Color.White : TextPrimary,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Paints a diagonal gradient, then a translucent accent circle (alpha 55 of 255) placed
        /// partly off the top-left corner so only an arc shows.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var brush = new LinearGradientBrush(ClientRectangle, BgTop, BgBottom,
                   LinearGradientMode.ForwardDiagonal))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            using (var glow = new SolidBrush(Color.FromArgb(55, Accent)))
            {
                e.Graphics.FillEllipse(glow, new Rectangle(-120, -160, 380, 380));
            }
        }

        /// <summary>
        /// The primary button's label decides the action: after a run it matches the close label
        /// and closes the window, otherwise it starts the run.
        /// </summary>
        private void OnPrimaryClick(object sender, EventArgs e)
        {
            if (_busy) return;
            if (_primary.Text == "닫기" || _primary.Text == "완료")
            {
                Close();
                return;
            }

            _busy = true;
            _primary.Enabled = false;
            _secondary.Enabled = false;
            if (_desktop.Visible) _desktop.Enabled = false;

            // The work runs off the UI thread so the window keeps repainting. Every control update
            // goes back through BeginInvoke.
            var worker = new Thread(delegate()
            {
                try
                {
                    // BeginInvoke queues the update and returns at once, so Setup never waits for
                    // the UI.
                    Action<int, string> report = delegate(int percent, string message)
                    {
                        BeginInvoke(new Action(delegate
                        {
                            // Clamped because ProgressBar.Value throws outside 0 to Maximum (100).
                            // For example, a report of 120 shows as 100.
                            if (percent < 0) percent = 0;
                            if (percent > 100) percent = 100;
                            _progress.Value = percent;
                            _status.Text = message;
                        }));
                    };

                    if (_uninstallMode) Setup.Uninstall(report);
                    else Setup.Install(_desktop.Checked, report);

                    BeginInvoke(new Action(delegate
                    {
                        _status.Text = _uninstallMode ? "제거가 완료되었습니다" : "설치가 완료되었습니다";
                        _status.ForeColor = Color.FromArgb(163, 230, 53);
                        _primary.Text = "닫기";
                        _primary.Enabled = true;
                        _busy = false;
                        if (!_uninstallMode)
                        {
                            _secondary.Text = "앱 실행";
                            _secondary.Enabled = true;
                            // This handler is added on top of the existing Close handler, so one
                            // click starts the installed app and closes the window.
                            _secondary.Click += delegate { Setup.Launch(); Close(); };
                        }
                        else
                        {
                            _secondary.Enabled = true;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // The primary label stays unchanged, so clicking it again retries the same
                    // operation.
                    BeginInvoke(new Action(delegate
                    {
                        _status.Text = "오류: " + ex.Message;
                        _status.ForeColor = Color.FromArgb(248, 113, 113);
                        _primary.Enabled = true;
                        _secondary.Enabled = true;
                        _busy = false;
                    }));
                }
            });
            // A background thread does not keep the process alive once the window closes.
            worker.IsBackground = true;
            worker.Start();
        }
    }

    internal static class EntryPoint
    {
        /// <summary>
        /// Windows Forms and the shortcut COM object both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool silent = false;
            bool uninstallMode = false;
            // Switches can come in any order, and unknown arguments are ignored. A single
            // --uninstall --silent pair sets both flags, matching the command stored as
            // QuietUninstallString.
            foreach (string arg in args)
            {
                if (string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase)) silent = true;
                if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase)) uninstallMode = true;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (silent)
            {
                try
                {
                    if (uninstallMode) Setup.Uninstall(null);
                    else Setup.Install(false, null);
                }
                catch (Exception ex)
                {
                    // Even in silent mode, a failure is shown in a message box before the process
                    // exits.
                    MessageBox.Show(ex.Message, "AudioLab Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            Application.Run(new SetupForm(uninstallMode));
        }
    }
}
