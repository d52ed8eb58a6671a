/*
 * Starts the program in one of three modes, chosen in Main from the command-line arguments. The
 * first mode is a headless self-test that writes a text report. The second renders an off-screen
 * Shell to a PNG file. The third is the normal single-instance GUI run through App. App builds the
 * Controller and the MainWindow, then points controller.Ui at the window's Shell. MainWindow hosts
 * the Shell in a borderless frame and refreshes it from a timer about 30 times a second. It also
 * connects tray, title-bar and hotkey actions to the Controller, and its ExitApplication owns the
 * ordered shutdown that every quit path funnels into.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Interop;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using CornerRadius = System.Windows.CornerRadius;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;

namespace AudioLab
{
    public sealed class MainWindow : Window
    {
        private readonly Controller _controller;
        private readonly Shell _shell;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private TrayHost _tray;
        /// <summary>
        /// Set before Shutdown so the Closing handler lets the window close instead of cancelling
        /// it and re-entering ExitApplication.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// Guards ExitApplication against running twice, since the tray, the Shell quit action and
        /// the Closing handler can all reach it.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Makes the tray balloon appear only on the first hide-to-tray of a run.
        /// </summary>
        private bool _trayNotified;
        /// <summary>
        /// Zero until OnSourceInitialized runs, which happens only once the window is first shown;
        /// ExitApplication skips hotkey unregistration while it is still zero.
        /// </summary>
        private IntPtr _handle;

        public Shell ShellRef { get { return _shell; } }

        public MainWindow(Controller controller, bool startMinimized)
        {
            _controller = controller;
            Title = "AudioLab";
            // With no system frame and a zero caption height, the Shell draws its own title bar,
            // so minimize, maximize, close and drag arrive through the Shell callbacks set below.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 1240; Height = 800; MinWidth = 980; MinHeight = 640;
            // The theme is read once here; any value other than exactly "light" gives the dark
            // background.
            Background = Palette.B(controller.Prefs.Theme == "light" ? Palette.C("#F3F5FB") : Palette.C("#0A0F1E"));
            // ClearType-quality glyph rendering independent of the desktop subpixel setting.
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // The 6-pixel resize border keeps edge resizing working without a native frame.
            var chrome = new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false };
            WindowChrome.SetWindowChrome(this, chrome);

            _shell = new Shell(controller, false);
            _shell.MinimizeRequested = () => WindowState = WindowState.Minimized;
            _shell.MaximizeRequested = () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            _shell.CloseRequested = () => { Log.Info("close button pressed"); Close(); };
            // DragMove throws when the left mouse button is not down, so the failure is logged
            // rather than allowed to propagate.
            _shell.DragRequested = () => { Log.Info("title drag start"); try { DragMove(); } catch (Exception e) { Log.Warn("drag failed: " + e.Message); } };
            Content = _shell;

            _tray = new TrayHost(controller.MonitorOn);
            _tray.ShowRequested = ShowFromTray;
            _tray.ExitRequested = ExitApplication;
            // The tray is updated from controller.MonitorOn rather than from the requested value,
            // so a monitor that fails to start still shows as off.
            _tray.MonitorToggled = on => { controller.SetMonitor(on); _shell.SyncFromEngine(); _tray.SetMonitorState(controller.MonitorOn); };
            _shell.QuitRequested = ExitApplication;

            // Runs on the UI thread at render priority every 33 ms (about 30 ticks per second), so
            // Shell.Tick can touch controls directly.
            _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += (s, e) => { _shell.Tick(); };
            // The window's own switches and a monitor stopped by the system change the engine
            // without the tray, so its check follows the engine here.
            _timer.Tick += (s, e) => { if (_tray != null) _tray.SetMonitorState(controller.MonitorOn); };
            _timer.Start();

            // Both branches cancel the close; the window only really closes during Shutdown, after
            // ExitApplication has set _exitRequested.
            Closing += (s, e) =>
            {
                if (_exitRequested) return; // exit was already requested; let the window go.
                if (controller.Prefs.CloseToTray) { e.Cancel = true; HideToTray(); }
                else { e.Cancel = true; ExitApplication(); }
            };

            // When started minimized the window is never shown, so there is no handle, no hotkeys
            // and no metrics until ShowFromTray first shows it.
            if (!startMinimized) { Show(); Activate(); }
            // At ApplicationIdle priority, layout has finished, so the Actual sizes are
            // meaningful.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(LogUiMetrics));
        }

        private void LogUiMetrics()
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                Native.RECT r; Native.TryGetWindowRect(_handle, out r);
                // Physical size is DIP size times the DPI scale; for example, 1240 DIP at a scale
                // of 1.50 logs 1860.
                Log.Info("ui: requested=" + Width.ToString("F0") + "x" + Height.ToString("F0") + " dip actual=" + ActualWidth.ToString("F0") + "x" + ActualHeight.ToString("F0") +
                    " scale=" + dpi.DpiScaleX.ToString("F2") + " physical=" + (ActualWidth * dpi.DpiScaleX).ToString("F0") + "x" + (ActualHeight * dpi.DpiScaleY).ToString("F0") +
                    " rect=" + r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom);
            }
            catch (Exception e) { Log.Error("ui metrics", e); }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.EnableRoundedCorners(this);
            // Loaded fires after SourceInitialized, so clamping to the work area uses the window's
            // real size.
            Loaded += (s, a) => { Native.ClampToWorkArea(this); LogUiMetrics(); };
            var src = HwndSource.FromHwnd(_handle);
            if (src != null) src.AddHook(WndProc);
            // Hotkeys: monitor on/off, render volume up/down.
            Native.TryRegisterHotkey(_handle, 9001, _controller.Prefs.HotkeyMonitor);
            Native.TryRegisterHotkey(_handle, 9002, _controller.Prefs.HotkeyVolUp);
            Native.TryRegisterHotkey(_handle, 9003, _controller.Prefs.HotkeyVolDown);
        }

        private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == Native.WmHotkey)
            {
                // For WM_HOTKEY, wParam carries the id given at registration.
                int id = wParam.ToInt32();
                if (id == 9001) { _controller.SetMonitor(!_controller.MonitorOn); _shell.SyncFromEngine(); if (_tray != null) _tray.SetMonitorState(_controller.MonitorOn); handled = true; }
                else if (id == 9002) { _controller.AdjustRenderVolume(0.05); handled = true; }
                else if (id == 9003) { _controller.AdjustRenderVolume(-0.05); handled = true; }
            }
            // Messages other than the three hotkeys leave handled false, so WPF processes them
            // normally.
            return IntPtr.Zero;
        }

        public void ShowFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Toggling Topmost on and then off brings the window in front of other windows without
            // leaving it pinned on top.
            Topmost = true; Topmost = false;
        }

        private void HideToTray()
        {
            Hide();
            if (_trayNotified) return;
            _trayNotified = true;
            if (_tray != null) _tray.ShowBalloon("AudioLab", Loc.T("status.trayRunning"));
        }

        public void ExitApplication()
        {
            if (_exiting) return;
            _exiting = true;
            // Must be set before Application.Current.Shutdown, which closes this window and raises
            // Closing.
            _exitRequested = true;
            // The timer stops first so Shell.Tick no longer runs against a controller that is
            // about to be disposed.
            try { if (_timer != null) _timer.Stop(); } catch { }
            try
            {
                if (_handle != IntPtr.Zero)
                {
                    Native.UnregisterHotkey(_handle, 9001);
                    Native.UnregisterHotkey(_handle, 9002);
                    Native.UnregisterHotkey(_handle, 9003);
                }
            }
            catch { }
            // Disposing the tray host before exit; it is nulled so later hotkey or tray paths skip
            // it.
            if (_tray != null) { try { _tray.Dispose(); } catch { } _tray = null; }
            // Dispose synchronously before Shutdown.
            try { _controller.Dispose(); } catch (Exception e) { Log.Error("dispose on exit failed", e); }
            Log.Info("AudioLab exiting");
            try { Application.Current.Shutdown(); } catch { }
            // Safety net: force the process to end if shutdown stalls.
            new System.Threading.Thread(() => { System.Threading.Thread.Sleep(1500); Environment.Exit(0); }) { IsBackground = true }.Start();
        }
    }

    public sealed class App : Application
    {
        private Controller _controller;
        private MainWindow _window;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing or hiding the window never ends the app; only the explicit Shutdown in
            // ExitApplication does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Marking UI-thread exceptions handled keeps the app running after they are logged.
            DispatcherUnhandledException += (s, args) => { Log.Error("unhandled dispatcher exception", args.Exception); args.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (s, args) => Log.Error("unhandled domain exception", args.ExceptionObject as Exception);
            bool minimized = false;
            // The "--minimized" flag is accepted in any position and in any letter case.
            for (int i = 0; i < e.Args.Length; i++) if (string.Equals(e.Args[i], "--minimized", StringComparison.OrdinalIgnoreCase)) minimized = true;
            _controller = new Controller(false);
            if (_controller.Prefs.StartMinimized) minimized = true;
            _window = new MainWindow(_controller, minimized);
            // Assigned after the window exists, so Ui is null while the Controller and the window
            // are being constructed.
            _controller.Ui = _window.ShellRef;
            Log.Info("AudioLab started (minimized=" + minimized + ")");
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string snapshot = null; string selftest = null; double scale = 1.0;
            string snapLang = null; string snapTheme = null; int snapView = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.StartsWith("--selftest=", StringComparison.OrdinalIgnoreCase)) selftest = a.Substring("--selftest=".Length);
                else if (a.StartsWith("--snapshot=", StringComparison.OrdinalIgnoreCase)) snapshot = a.Substring("--snapshot=".Length);
                else if (a.StartsWith("--scale=", StringComparison.OrdinalIgnoreCase)) double.TryParse(a.Substring("--scale=".Length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
                else if (a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase)) snapLang = a.Substring("--lang=".Length);
                else if (a.StartsWith("--theme=", StringComparison.OrdinalIgnoreCase)) snapTheme = a.Substring("--theme=".Length);
                else if (a.StartsWith("--view=", StringComparison.OrdinalIgnoreCase)) int.TryParse(a.Substring("--view=".Length), out snapView);
            }
            // The self-test takes precedence over the snapshot, and both return before the mutex,
            // so they run even while a GUI instance is open.
            if (!string.IsNullOrEmpty(selftest)) return RunSelfTest(selftest);
            if (!string.IsNullOrEmpty(snapshot)) return RenderSnapshot(snapshot, scale <= 0 ? 1.0 : scale, snapLang, snapTheme, snapView);

            bool created;
            // The mutex is requested with initial ownership; created is false when another process
            // already holds the name, and that case exits with 0. The using block keeps the mutex
            // held until app.Run returns.
            using (new System.Threading.Mutex(true, "AudioLab.SingleInstance.v1", out created))
            {
                if (!created) return 0;
                var app = new App();
                return app.Run();
            }
        }

        // Headless engine self-test: devices, volume roundtrip, capability probe, monitor on/off, session list.
        private static int RunSelfTest(string path)
        {
            // Report lines are gathered in memory; an exception adds one "EX|" line, and the file
            // is still written afterwards.
            var lines = new List<string>();
            Controller c = null;
            try
            {
                c = new Controller(false);
                lines.Add("# render devices");
                for (int i = 0; i < c.RenderDevices.Count; i++)
                {
                    var d = c.RenderDevices[i];
                    lines.Add("R|" + d.Name + "|default=" + d.IsDefault + "|ff=" + d.FormFactor);
                }
                lines.Add("# capture devices");
                for (int i = 0; i < c.CaptureDevices.Count; i++)
                {
                    var d = c.CaptureDevices[i];
                    lines.Add("C|" + d.Name + "|default=" + d.IsDefault + "|ff=" + d.FormFactor);
                }
                lines.Add("render volume=" + c.RenderVolume.ToString("F3") + " muted=" + c.RenderMuted);
                lines.Add("capture volume=" + c.CaptureVolume.ToString("F3") + " muted=" + c.CaptureMuted);
                // The volume roundtrip sets 0.42, reads it back, and then restores the original
                // level.
                double originalVol = c.RenderVolume;
                c.RenderVolume = 0.42;
                lines.Add("volume roundtrip: set 0.42 -> read " + c.RenderVolume.ToString("F3"));
                c.RenderVolume = originalVol;
                var cap = c.CaptureBoost;
                lines.Add("boost(" + c.CaptureDeviceName + ") supported=" + cap.Supported + " min=" + cap.MinDb.ToString("F1") + " max=" + cap.MaxDb.ToString("F1") + " cur=" + cap.CurrentDb.ToString("F1") + " err=" + (cap.Error ?? ""));
                for (int i = 0; i < c.CaptureDevices.Count; i++)
                {
                    var d = c.CaptureDevices[i];
                    var b = c.GetBoostFor(d.Id);
                    lines.Add("boost(" + d.Name + ") supported=" + b.Supported + " max=" + b.MaxDb.ToString("F1") + " err=" + (b.Error ?? ""));
                }
                // Monitor on/off, preferring a render device with form factor 3.
                string outId = c.RenderId;
                // Uses the first render device whose FormFactor is 3; if none matches, it falls
                // back to the current RenderId.
                for (int i = 0; i < c.RenderDevices.Count; i++) if (c.RenderDevices[i].FormFactor == 3) { outId = c.RenderDevices[i].Id; break; }
                c.Prefs.MonitorOutputId = outId;
                c.Prefs.GainDb = 0;
                bool ran = c.SetMonitor(true);
                lines.Add("monitor start=" + ran + " error=" + (c.MonitorError ?? ""));
                if (ran)
                {
                    // Letting the monitor run for 900 ms gives the latency and peak readings time
                    // to take values before they are logged.
                    System.Threading.Thread.Sleep(900);
                    lines.Add("monitor latency=" + c.LatencyMs.ToString("F1") + "ms in=" + c.MonitorInPeak.ToString("F4") + " out=" + c.MonitorOutPeak.ToString("F4"));
                    c.SetMonitor(false);
                    lines.Add("monitor stopped=" + (!c.MonitorOn));
                }
                var sessions = c.RefreshSessions();
                lines.Add("sessions=" + sessions.Count);
                for (int k = 0; k < sessions.Count; k++) lines.Add("S|" + sessions[k].ProcessName + "|pid=" + sessions[k].ProcessId + "|vol=" + sessions[k].Volume.ToString("F2") + "|mute=" + sessions[k].Muted + "|state=" + sessions[k].State);
                if (sessions.Count > 0)
                {
                    var s0 = sessions[0];
                    float before = s0.Volume;
                    bool ok = c.SetSessionVolume(s0, 0.5);
                    // The "after" value is read from the same session object, not from a fresh
                    // RefreshSessions call.
                    float after = s0.Volume;
                    // Restores the session volume captured before the test.
                    c.SetSessionVolume(s0, before);
                    lines.Add("session volume roundtrip: target=" + s0.ProcessName + " ok=" + ok + " read=" + after.ToString("F2") + " restored=" + before.ToString("F2"));
                    lines.Add("session mute test=" + c.SetSessionMute(s0, false));
                }
                // DSP prefs.
                lines.Add("dsp prefs: eq=" + c.Prefs.EqEnabled + " low=" + c.Prefs.LowGainDb.ToString("F1") + " gate=" + c.Prefs.GateEnabled + " thr=" + c.Prefs.GateThresholdDb.ToString("F1"));
            }
            catch (Exception e) { lines.Add("EX|" + e.Message); }
            finally { if (c != null) c.Dispose(); }
            // Encoding.UTF8 writes a byte-order mark at the start of the report.
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            Log.Info("selftest written: " + path);
            // Returns 0 even when the test threw; failures show up only as the "EX|" line in the
            // report.
            return 0;
        }

        private static int RenderSnapshot(string path, double scale, string lang, string theme, int view)
        {
            Controller controller = null;
            try
            {
                // The language is set both before the Controller and Shell exist and again after
                // Prefs.Lang is overwritten, so the argument's language is in effect when the
                // Shell is built.
                if (!string.IsNullOrEmpty(lang)) Loc.SetLang(lang);
                controller = new Controller(true);
                if (!string.IsNullOrEmpty(lang)) { controller.Prefs.Lang = lang; Loc.SetLang(lang); }
                if (!string.IsNullOrEmpty(theme)) controller.Prefs.Theme = theme;
                // This Shell is never placed in a window, so layout is driven by hand with
                // Measure, Arrange and UpdateLayout before rendering.
                var shell = new Shell(controller, true);
                shell.Width = 1240; shell.Height = 800;
                shell.ShowView(view);
                shell.PrepareSnapshot();
                shell.Measure(new Size(1240, 800));
                shell.Arrange(new Rect(0, 0, 1240, 800));
                shell.UpdateLayout();
                // Pixel size and DPI grow together, so the 1240×800 DIP layout fills the bitmap;
                // for example, scale 1.5 gives 1860×1200 pixels at 144 DPI.
                var bmp = new RenderTargetBitmap((int)Math.Round(1240 * scale), (int)Math.Round(800 * scale), 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(shell);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                // GetFullPath gives a bare file name a directory, and any missing parent folders
                // are then created.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var fs = File.Create(path)) enc.Save(fs);
                Log.Info("snapshot written: " + path);
                return 0;
            }
            catch (Exception e) { Log.Error("snapshot failed", e); return 2; }
            finally { if (controller != null) controller.Dispose(); }
        }
    }
}
