/*
 * Keeps the app's audio state and connects the device, monitor and session services to the shell
 * UI. The constructor loads Prefs and, outside design mode, wires device and monitor events, then
 * calls RefreshDevices to choose the render and capture ids and open one endpoint handle for each.
 * Volume, mute and peak properties read and write through those two handles. Monitoring, presets,
 * per-app sessions, autostart and language all go through Prefs, which is saved after most
 * changes. Service events are passed to the dispatcher of the creating thread before Ui is
 * touched, and in design mode fixed demo data replaces every service call. Icons holds 24-unit
 * vector paths and builds frozen WPF shapes from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AudioLab.Audio;
using Win32 = Microsoft.Win32;

namespace AudioLab
{
    public sealed class Controller : IDisposable
    {
        /// <summary>
        /// Loaded once in the constructor and never replaced; every setting change mutates this
        /// instance and then calls Save.
        /// </summary>
        public readonly Prefs Prefs;
        /// <summary>
        /// When true, Devices and Monitor stay null, endpoints are never opened, and every member
        /// answers from demo data or does nothing.
        /// </summary>
        public readonly bool DesignMode;

        public DeviceService Devices;
        public MonitorEngine Monitor;
        /// <summary>
        /// Assigned from outside after construction; every call into it is null-checked, so the
        /// controller works before a shell exists.
        /// </summary>
        public Shell Ui;

        /// <summary>
        /// Handles for the currently selected devices; both stay null in design mode, and the level
        /// getters then return their fixed fallback values.
        /// </summary>
        private Endpoint _renderEndpoint;
        private Endpoint _captureEndpoint;
        /// <summary>
        /// Updated from the result of Monitor.Start, and cleared on the dispatcher when the engine
        /// reports that it stopped.
        /// </summary>
        private bool _monitorOn;

        public Controller(bool designMode)
        {
            DesignMode = designMode;
            // Prefs must be loaded before the next line, because the UI language comes from it.
            Prefs = designMode ? DemoPrefs() : Prefs.Load();
            Loc.SetLang(Prefs.Lang);
            if (designMode)
            {
                _renderDevices = DemoDevices(DeviceFlow.Render);
                _captureDevices = DemoDevices(DeviceFlow.Capture);
                // Selects the first entry of each list, which is the one marked IsDefault, so the
                // shell has something to show without hardware.
                _renderId = _renderDevices[0].Id;
                _captureId = _captureDevices[0].Id;
                return;
            }
            // Captured before the event subscriptions, so the handlers can queue UI work onto the
            // thread that built the controller.
            _dispatcher = Dispatcher.CurrentDispatcher;
            Devices = new DeviceService();
            Devices.DevicesChanged += OnDevicesChanged;
            // A device being added or removed and a change of default device are handled the same
            // way.
            Devices.DefaultDeviceChanged += OnDevicesChanged;
            Monitor = new MonitorEngine();
            Monitor.Stopped += OnMonitorStopped;
            // Runs last, after Devices exists, because it enumerates through it and opens
            // endpoints.
            RefreshDevices();
        }

        private static Prefs DemoPrefs()
        {
            var p = new Prefs();
            p.GainDb = 6;
            return p;
        }

        private static List<DeviceInfo> DemoDevices(DeviceFlow flow)
        {
            var list = new List<DeviceInfo>();
            if (flow == DeviceFlow.Render)
            {
                list.Add(new DeviceInfo { Id = "{0.0.0.00000000}.{demo-speakers}", Name = "스피커 (Realtek(R) Audio)", Flow = DeviceFlow.Render, IsDefault = true, FormFactor = 1 });
                list.Add(new DeviceInfo { Id = "{0.0.0.00000000}.{demo-headphones}", Name = "헤드폰 (The Ringo Duo)", Flow = DeviceFlow.Render, FormFactor = 3 });
            }
            else
            {
                list.Add(new DeviceInfo { Id = "{0.0.1.00000000}.{demo-mic}", Name = "마이크 (The Ringo Duo)", Flow = DeviceFlow.Capture, IsDefault = true, FormFactor = 4 });
                list.Add(new DeviceInfo { Id = "{0.0.1.00000000}.{demo-array}", Name = "마이크 배열 (Realtek(R) Audio)", Flow = DeviceFlow.Capture, FormFactor = 4 });
            }
            return list;
        }

        // ---------------------------------------------------------------- state

        // Empty until the first RefreshDevices() completes.
        private List<DeviceInfo> _renderDevices = new List<DeviceInfo>();
        private List<DeviceInfo> _captureDevices = new List<DeviceInfo>();
        private string _renderId = "";
        private string _captureId = "";

        public List<DeviceInfo> RenderDevices { get { return _renderDevices; } }
        public List<DeviceInfo> CaptureDevices { get { return _captureDevices; } }
        public string RenderId { get { return _renderId; } }
        public string CaptureId { get { return _captureId; } }

        /// <summary>
        /// Re-reads both device lists, chooses the ids, opens endpoints and notifies listeners. Any
        /// exception is logged rather than rethrown. In design mode it returns at once and raises
        /// no event.
        /// </summary>
        public void RefreshDevices()
        {
            if (DesignMode) return;
            try
            {
                _renderDevices = Devices.GetDevices(DeviceFlow.Render);
                _captureDevices = Devices.GetDevices(DeviceFlow.Capture);

                // Render selection isn't persisted, so an empty or vanished id falls back to the
                // console default for render.
                if (_renderId.Length == 0 || !Contains(_renderDevices, _renderId))
                    _renderId = Devices.GetDefaultId(DeviceFlow.Render, ERole.Console);

                // Capture selection is also persisted. Honor it when the device is still plugged in.
                if (Prefs.CaptureId.Length > 0 && Contains(_captureDevices, Prefs.CaptureId))
                    _captureId = Prefs.CaptureId;
                // Example: the saved mic is unplugged and the current id is gone too, so the
                // default capture device is used. Prefs keeps the old id, so the saved mic is
                // chosen again once it reappears.
                if (_captureId.Length == 0 || !Contains(_captureDevices, _captureId))
                    _captureId = Devices.GetDefaultId(DeviceFlow.Capture, ERole.Console);
                // Prefs.CaptureId is written here only the first time, so a fallback never
                // overwrites the user's saved choice.
                if (Prefs.CaptureId.Length == 0)
                    Prefs.CaptureId = _captureId;

                // Opened only after both ids are settled, so each handle matches the chosen id.
                OpenEndpoints();
            }
            catch (Exception ex) { Log.Error("RefreshDevices", ex); }
            // Raised even when the refresh failed, so listeners redraw from whatever lists are
            // currently held.
            RaiseDevicesChanged();
        }

        /// <summary>
        /// Ids are compared case-insensitively, here and in the Select methods, so ids that differ
        /// only in case are treated as the same device.
        /// </summary>
        private static bool Contains(List<DeviceInfo> list, string id)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string NameOf(List<DeviceInfo> list, string id)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Id, id, StringComparison.OrdinalIgnoreCase)) return list[i].Name;
            // Returns the localized "none" text when the id is empty or no longer listed.
            return Loc.T("common.none");
        }

        // ------------------------------------------------------------ endpoints

        private void OpenEndpoints()
        {
            // The old handles are disposed before the new ones are opened, so the controller holds
            // at most one per flow.
            if (_renderEndpoint != null) { _renderEndpoint.Dispose(); _renderEndpoint = null; }
            if (_captureEndpoint != null) { _captureEndpoint.Dispose(); _captureEndpoint = null; }
            // An empty id leaves the handle null, and the getters then fall back to their default
            // values.
            if (_renderId.Length > 0) _renderEndpoint = Devices.OpenEndpoint(_renderId);
            if (_captureId.Length > 0) _captureEndpoint = Devices.OpenEndpoint(_captureId);
        }

        public void SelectRender(string id)
        {
            // Does nothing for a null or empty id or for the id already selected, so choosing the
            // same device again doesn't restart the monitor.
            if (string.IsNullOrEmpty(id) || string.Equals(id, _renderId, StringComparison.OrdinalIgnoreCase)) return;
            _renderId = id;
            if (!DesignMode)
            {
                if (_renderEndpoint != null) _renderEndpoint.Dispose();
                _renderEndpoint = Devices.OpenEndpoint(id);
            }
            // The monitor follows the render device unless the user pinned its output elsewhere.
            if (_monitorOn && Prefs.MonitorOutputId.Length == 0) SetMonitor(true);
            RaiseDevicesChanged();
        }

        public void SelectCapture(string id)
        {
            if (string.IsNullOrEmpty(id) || string.Equals(id, _captureId, StringComparison.OrdinalIgnoreCase)) return;
            _captureId = id;
            // Unlike the render choice, the capture choice is written to Prefs, and it is saved
            // only outside design mode.
            Prefs.CaptureId = id;
            if (!DesignMode)
            {
                if (_captureEndpoint != null) _captureEndpoint.Dispose();
                _captureEndpoint = Devices.OpenEndpoint(id);
                Prefs.Save();
            }
            // The monitor always reads from the capture device, so a running monitor is started
            // again with the new input.
            if (_monitorOn) SetMonitor(true);
            RaiseDevicesChanged();
        }

        /// <summary>
        /// Returns the result reported by DeviceService. The refresh runs whether or not that call
        /// succeeded, so the IsDefault flags and any fallback selection are current afterwards.
        /// </summary>
        public bool SetDefaultDevice(string id, bool capture)
        {
            if (DesignMode || Devices == null) return false;
            var ok = Devices.SetDefault(id, capture ? DeviceFlow.Capture : DeviceFlow.Render);
            RefreshDevices();
            return ok;
        }

        // --------------------------------------------------------------- levels

        public string RenderDeviceName { get { return NameOf(_renderDevices, _renderId); } }
        public string CaptureDeviceName { get { return NameOf(_captureDevices, _captureId); } }

        /// <summary>
        /// Levels are in the 0 to 1 scalar range. The getter returns 0.78 without an endpoint,
        /// which is always the case in design mode.
        /// </summary>
        public double RenderVolume
        {
            get { return _renderEndpoint != null ? _renderEndpoint.Volume : 0.78; }
            set { if (_renderEndpoint != null) _renderEndpoint.Volume = (float)value; }
        }
        public double CaptureVolume
        {
            get { return _captureEndpoint != null ? _captureEndpoint.Volume : 1.0; }
            set { if (_captureEndpoint != null) _captureEndpoint.Volume = (float)value; }
        }
        public bool RenderMuted
        {
            get { return _renderEndpoint != null && _renderEndpoint.Muted; }
            set { if (_renderEndpoint != null) _renderEndpoint.Muted = value; }
        }
        public bool CaptureMuted
        {
            get { return _captureEndpoint != null && _captureEndpoint.Muted; }
            set { if (_captureEndpoint != null) _captureEndpoint.Muted = value; }
        }

        /// <summary>
        /// Clamps the new level to the 0 to 1 range, for example 0.95 + 0.1 = 1.05 is stored as 1,
        /// then asks the shell to resync its controls. Without an endpoint this does nothing.
        /// </summary>
        public void AdjustRenderVolume(double delta)
        {
            if (_renderEndpoint == null) return;
            var v = _renderEndpoint.Volume + delta;
            if (v < 0) v = 0;
            if (v > 1) v = 1;
            _renderEndpoint.Volume = (float)v;
            if (Ui != null) Ui.SyncFromEngine();
        }

        /// <summary>
        /// Without endpoints the meters show fixed levels of 0.35 and 0.62.
        /// </summary>
        public float RenderPeak { get { return _renderEndpoint != null ? _renderEndpoint.Peak : 0.35f; } }
        public float CapturePeak { get { return _captureEndpoint != null ? _captureEndpoint.Peak : 0.62f; } }

        public bool MonitorOn { get { return _monitorOn; } }

        /// <summary>Empty = follow the render device.</summary>
        public string MonitorOutputId
        {
            get { return Prefs.MonitorOutputId; }
            set
            {
                // Null is stored as empty, so the Length and IsNullOrEmpty checks elsewhere see
                // "follow render".
                Prefs.MonitorOutputId = value ?? "";
                Prefs.Save();
                if (_monitorOn) SetMonitor(true);
            }
        }
        public string MonitorOutputName
        {
            get
            {
                var id = Prefs.MonitorOutputId;
                // When the output follows the render device, the current render name is shown. A
                // pinned id that has been unplugged shows the "none" text.
                return string.IsNullOrEmpty(id) ? RenderDeviceName : NameOf(_renderDevices, id);
            }
        }

        /// <summary>
        /// The new value is applied to the running engine before it is saved, so the level changes
        /// without a restart.
        /// </summary>
        public double GainDb
        {
            get { return Prefs.GainDb; }
            set
            {
                Prefs.GainDb = value;
                if (Monitor != null) Monitor.SetGainDb(value);
                Prefs.Save();
            }
        }

        /// <summary>Start or stop the capture-to-render pass-through. Returns whether it is live.</summary>
        public bool SetMonitor(bool on)
        {
            if (DesignMode) { _monitorOn = on; return on; }
            if (on)
            {
                var output = Prefs.MonitorOutputId;
                // Example: with MonitorOutputId empty and render set to headphones, the
                // pass-through plays on the headphones.
                if (string.IsNullOrEmpty(output)) output = _renderId;
                // DSP settings are pushed before Start, so the engine has the current settings
                // when it begins.
                if (Monitor != null) Monitor.ApplyDsp(Prefs.ToDspSettings());
                var ok = Monitor.Start(_captureId, output, Prefs.BufferMs, Prefs.GainDb);
                // The flag follows what Start reports, so a failed start leaves the monitor off
                // and the engine's error is logged.
                _monitorOn = ok;
                if (!ok) Log.Warn("monitor failed: " + Monitor.Error);
            }
            else
            {
                Monitor.Stop();
                _monitorOn = false;
            }
            return _monitorOn;
        }

        /// <summary>
        /// While the monitor is off, these return zero, so meters and latency go back to rest
        /// instead of showing stale engine values.
        /// </summary>
        public float MonitorInPeak { get { return Monitor != null && _monitorOn ? Monitor.PeakIn : 0f; } }
        public float MonitorOutPeak { get { return Monitor != null && _monitorOn ? Monitor.PeakOut : 0f; } }
        public double LatencyMs { get { return Monitor != null && _monitorOn ? Monitor.LatencyMs : 0; } }
        /// <summary>
        /// Returns an empty string when there is no engine or no error, so callers can show it
        /// directly.
        /// </summary>
        public string MonitorError { get { return Monitor != null ? (Monitor.Error ?? "") : ""; } }

        /// <summary>The mic-boost control, when the selected capture device has one.</summary>
        public BoostInfo CaptureBoost
        {
            get
            {
                // Design mode reports a supported range from -12 dB to 20 dB. When there is no
                // capture selection, a default BoostInfo is returned.
                if (DesignMode) return new BoostInfo { Supported = true, MinDb = -12, MaxDb = 20, CurrentDb = 0 };
                if (Devices == null || _captureId.Length == 0) return new BoostInfo();
                return Devices.GetBoost(_captureId);
            }
        }

        public bool SetBoost(float db)
        {
            if (DesignMode || Devices == null) return false;
            return Devices.SetBoost(_captureId, db);
        }

        public BoostInfo GetBoostFor(string deviceId)
        {
            if (DesignMode || Devices == null || string.IsNullOrEmpty(deviceId)) return new BoostInfo();
            return Devices.GetBoost(deviceId);
        }

        /// <summary>
        /// A new DspSettings object is built from Prefs on every read.
        /// </summary>
        public DspSettings Dsp { get { return Prefs.ToDspSettings(); } }

        /// <summary>
        /// With persist false, only the engine is updated; the values still sit in Prefs in memory
        /// and are written on the next Save.
        /// </summary>
        public void ApplyDsp(bool persist)
        {
            if (Monitor != null) Monitor.ApplyDsp(Prefs.ToDspSettings());
            if (persist) Prefs.Save();
        }

        // ------------------------------------------------------------- per-app

        private List<AppSession> _sessions = new List<AppSession>();
        public List<AppSession> AppSessions { get { return _sessions; } }

        /// <summary>
        /// Outside design mode, the session objects held so far are released and dropped before a
        /// new list is fetched for the selected render device. Failures are logged, and the list
        /// then stays empty.
        /// </summary>
        public List<AppSession> RefreshSessions()
        {
            if (DesignMode)
            {
                // The demo list is built only once, so volume and mute edits made in design mode
                // survive later refreshes.
                if (_sessions.Count == 0) _sessions = DemoSessions();
                return _sessions;
            }
            SessionService.Release(_sessions);
            _sessions = new List<AppSession>();
            try
            {
                if (Devices != null && _renderId.Length > 0)
                    _sessions = SessionService.GetSessions(Devices.Enumerator, _renderId);
            }
            catch (Exception ex) { Log.Error("RefreshSessions", ex); }
            return _sessions;
        }

        private static List<AppSession> DemoSessions()
        {
            var list = new List<AppSession>();
            // The last name is the localized system-sounds entry, which the loop below marks with
            // IsSystemSounds.
            string[] names = { "Microsoft Teams", "Spotify", "chrome", "Discord", Loc.T("mixer.systemSounds") };
            float[] vols = { 0.85f, 0.55f, 0.34f, 0.72f, 1f };
            for (int i = 0; i < names.Length; i++)
            {
                list.Add(new AppSession
                {
                    SessionId = "demo-" + i,
                    ProcessName = names[i],
                    Volume = vols[i],
                    IsSystemSounds = i == names.Length - 1,
                    State = AudioSessionState.Active,
                });
            }
            return list;
        }

        public bool SetSessionVolume(AppSession session, double value)
        {
            // In design mode the value is written to the object directly and always succeeds.
            if (DesignMode) { session.Volume = (float)value; return true; }
            return SessionService.SetVolume(session, (float)value);
        }

        public bool SetSessionMute(AppSession session, bool mute)
        {
            if (DesignMode) { session.Muted = mute; return true; }
            return SessionService.SetMute(session, mute);
        }

        // ------------------------------------------------------------- presets

        public List<Preset> Presets { get { return Prefs.Presets; } }

        /// <summary>
        /// A null or empty name becomes the current time, for example "14:03:27"; any other name is
        /// trimmed, so " Night " is stored as "Night". The preset is appended and saved at once.
        /// </summary>
        public void SavePreset(string name)
        {
            var preset = new Preset();
            preset.Name = string.IsNullOrEmpty(name) ? DateTime.Now.ToString("HH:mm:ss") : name.Trim();

            if (DesignMode)
            {
                // The demo entry has no DeviceId, and ApplyPreset skips entries without one.
                preset.Entries.Add(new PresetEntry { DeviceName = RenderDeviceName, Volume = (float)RenderVolume });
            }
            else
            {
                // Every listed device is recorded, not only the selected ones, with render entries
                // before capture entries.
                CaptureEntries(preset, DeviceFlow.Render);
                CaptureEntries(preset, DeviceFlow.Capture);
            }
            Prefs.Presets.Add(preset);
            Prefs.Save();
        }

        private void CaptureEntries(Preset preset, DeviceFlow flow)
        {
            var devices = flow == DeviceFlow.Render ? _renderDevices : _captureDevices;
            for (int i = 0; i < devices.Count; i++)
            {
                // Each device gets its own short-lived handle, disposed in finally. Devices that
                // can't be opened are left out of the preset.
                var ep = Devices.OpenEndpoint(devices[i].Id);
                if (ep == null) continue;
                try
                {
                    preset.Entries.Add(new PresetEntry
                    {
                        DeviceId = devices[i].Id,
                        DeviceName = devices[i].Name,
                        Flow = (int)flow,
                        Volume = ep.Volume,
                        Muted = ep.Muted,
                    });
                }
                finally { ep.Dispose(); }
            }
        }

        /// <summary>
        /// An index out of range is ignored. Entries whose device is missing or can't be opened are
        /// skipped, and the others are still applied.
        /// </summary>
        public void ApplyPreset(int index)
        {
            if (index < 0 || index >= Prefs.Presets.Count) return;
            var preset = Prefs.Presets[index];
            // The design-mode check comes after the lookup, so a preset is only looked up there
            // and no device is touched.
            if (DesignMode) return;
            for (int i = 0; i < preset.Entries.Count; i++)
            {
                var e = preset.Entries[i];
                if (string.IsNullOrEmpty(e.DeviceId)) continue;
                var ep = Devices.OpenEndpoint(e.DeviceId);
                if (ep == null) continue;
                try { ep.Volume = e.Volume; ep.Muted = e.Muted; }
                finally { ep.Dispose(); }
            }
            // The selected endpoints are reopened once all entries are written, because the preset
            // wrote through separate handles.
            OpenEndpoints();
            Log.Info("preset applied: " + preset.Name);
        }

        /// <summary>
        /// The index refers to the order of Prefs.Presets, the same list that the Presets property
        /// returns.
        /// </summary>
        public void DeletePreset(int index)
        {
            if (index < 0 || index >= Prefs.Presets.Count) return;
            Prefs.Presets.RemoveAt(index);
            Prefs.Save();
        }

        // ------------------------------------------------------------- settings

        public void ApplyAppearance()
        {
            Loc.SetLang(Prefs.Lang);
            Prefs.Save();
            if (Ui != null) Ui.Reload();
        }

        public void SetAutostart(bool enabled)
        {
            // The preference is saved before the registry is changed, so it records the request
            // even if the registry write fails.
            Prefs.Autostart = enabled;
            Prefs.Save();
            try
            {
                // Opens the per-user Run key writable. If the key is missing, the method returns
                // without any error.
                using (var key = Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    const string name = "AudioLab";
                    // Enabling writes the quoted executable path, so paths with spaces survive,
                    // followed by --minimized. Disabling deletes the value and doesn't throw if it
                    // is absent.
                    if (enabled)
                    {
                        var exe = Process.GetCurrentProcess().MainModule.FileName;
                        key.SetValue(name, "\"" + exe + "\" --minimized");
                    }
                    else key.DeleteValue(name, false);
                }
            }
            catch (Exception e) { Log.Error("autostart failed", e); }
        }

        // --------------------------------------------------------------- paths

        public static string AppFolder
        {
            // Every read creates the folder under the roaming application-data folder;
            // CreateDirectory does nothing when it already exists.
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioLab");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        // -------------------------------------------------------------- events

        private Dispatcher _dispatcher;
        /// <summary>
        /// Raised on the thread that calls RefreshDevices or the Select methods; it isn't passed
        /// through the dispatcher.
        /// </summary>
        public event EventHandler DevicesChanged;

        /// <summary>
        /// BeginInvoke queues the UI call onto the captured dispatcher and returns without waiting,
        /// so Ui is touched only on its own thread.
        /// </summary>
        private void OnDevicesChanged(object sender, EventArgs e)
        {
            if (_dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(delegate
            {
                if (Ui != null) Ui.OnDevicesChanged();
            }));
        }

        /// <summary>
        /// The flag is cleared on the dispatcher thread as well, so it changes on the same thread
        /// as the UI code that reads it.
        /// </summary>
        private void OnMonitorStopped(object sender, string reason)
        {
            if (_dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(delegate
            {
                _monitorOn = false;
                if (Ui != null) Ui.OnMonitorStopped(reason);
            }));
        }

        private void RaiseDevicesChanged()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call can't leave a null delegate.
            var h = DevicesChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Disposes the engine, then the endpoint handles and sessions, then the device service.
        /// </summary>
        public void Dispose()
        {
            if (Monitor != null) Monitor.Dispose();
            if (_renderEndpoint != null) _renderEndpoint.Dispose();
            if (_captureEndpoint != null) _captureEndpoint.Dispose();
            SessionService.Release(_sessions);
            if (Devices != null) Devices.Dispose();
        }
    }

    /// <summary>Path data (24x24 viewBox).</summary>
    public static class Icons
    {
        /// <summary>
        /// Each constant is path markup for a 24 by 24 box, read by Geometry.Parse.
        /// </summary>
        public const string Dashboard = "M4 11.2 L12 4.5 L20 11.2 V19.2 A0.8 0.8 0 0 1 19.2 20 H14.5 V14 H9.5 V20 H4.8 A0.8 0.8 0 0 1 4 19.2 Z";
        public const string Monitor = "M2.5 12 H5 L7.5 6 L11 18 L14 5 L16.5 12 H21.5";
        public const string Presets = "M6.5 4 H17.5 V20 L12 16.2 L6.5 20 Z";

        public const string Settings = "M4 7 H13 M17.5 7 H20 M4 12 H6.5 M11 12 H20 M4 17 H14.5 M19 17 H20";
        public const string Mic = "M12 3.5 A2.6 2.6 0 0 1 14.6 6.1 V11.4 A2.6 2.6 0 0 1 9.4 11.4 V6.1 A2.6 2.6 0 0 1 12 3.5 Z M5.8 11.2 A6.2 6.2 0 0 0 18.2 11.2 M12 17.6 V20.5 M8.6 20.5 H15.4";
        public const string Headphones = "M4.2 14.2 V12 A7.8 7.8 0 0 1 19.8 12 V14.2 M4.2 14.2 H6.9 V20 H6 A1.8 1.8 0 0 1 4.2 18.2 Z M19.8 14.2 H17.1 V20 H18 A1.8 1.8 0 0 0 19.8 18.2 Z";
        public const string Speaker = "M4 9.2 H6.8 L11.2 5.8 V18.2 L6.8 14.8 H4 Z M14.8 9.5 A3.6 3.6 0 0 1 14.8 14.5 M17.2 7.2 A6.8 6.8 0 0 1 17.2 16.8";
        public const string SpeakerMute = "M4 9.2 H6.8 L11.2 5.8 V18.2 L6.8 14.8 H4 Z M15.2 9.6 L20 14.4 M20 9.6 L15.2 14.4";
        public const string Power = "M12 3.6 V11.4 M7.4 6.2 A7 7 0 1 0 16.6 6.2";
        public const string ChevronDown = "M6.5 9.5 L12 15 L17.5 9.5";
        public const string Minimize = "M5 12 H19";
        public const string Maximize = "M5.5 5.5 H18.5 V18.5 H5.5 Z";
        public const string Close = "M6.5 6.5 L17.5 17.5 M17.5 6.5 L6.5 17.5";
        public const string Check = "M5 12.6 L9.4 17 L19 6.6";
        public const string Refresh = "M19.5 12 A7.5 7.5 0 1 1 17.3 6.7 M19.6 4.2 V8.4 H15.4";
        public const string Star = "M12 4 L14.4 9.2 L20 9.9 L15.9 13.8 L16.9 19.4 L12 16.7 L7.1 19.4 L8.1 13.8 L4 9.9 L9.6 9.2 Z";
        public const string Folder = "M3.5 7.5 H9.2 L11.2 9.6 H20.5 V18.6 A1 1 0 0 1 19.5 19.6 H4.5 A1 1 0 0 1 3.5 18.6 Z";
        public const string Wave = "M3 12 H4.4 L5.8 8.4 L7.6 15.8 L9.4 6.5 L11.2 17 L13 9.6 L14.6 13.4 L16 11.2 L17.4 12 H21";
        public const string Faders = "M6.5 4 V9 M6.5 15 V20 M12 4 V13 M12 19 V20 M17.5 4 V7 M17.5 13 V20";
        public const string App = "M5 5.5 H19 V18.5 H5 Z M5 9.5 H19";

        /// <summary>
        /// Freezing makes the parsed geometry read-only, which lets WPF share it and use it from
        /// any thread.
        /// </summary>
        public static System.Windows.Media.Geometry Geometry(string data)
        {
            var g = System.Windows.Media.Geometry.Parse(data);
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Stretch Uniform scales the 24-unit path to size while keeping its proportions. A
        /// transparent fill, unlike a null one, makes the inside of the shape respond to hit
        /// testing.
        /// </summary>
        public static System.Windows.Shapes.Path Create(string data, Brush stroke, double size, double thickness)
        {
            var p = new System.Windows.Shapes.Path();
            p.Data = Geometry(data);
            p.Stroke = stroke;
            p.StrokeThickness = thickness;
            p.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
            p.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;
            p.StrokeLineJoin = System.Windows.Media.PenLineJoin.Round;
            p.Fill = System.Windows.Media.Brushes.Transparent;
            p.Stretch = System.Windows.Media.Stretch.Uniform;
            p.Width = size;
            p.Height = size;
            p.SnapsToDevicePixels = true;
            return p;
        }
    }
}
