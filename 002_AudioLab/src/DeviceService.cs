/*
 * The audio devices as the controller sees them, over the Core Audio declarations in
 * CoreAudio.cs. DeviceService owns one device enumerator for the life of the app, lists the active
 * endpoints of each flow with their names and form factors, opens an Endpoint (master volume, mute
 * and peak meter) for a device id, makes a device the default through the policy-config interface,
 * and reads or sets the mic boost by walking the capture device's topology. A notification client
 * registered with the enumerator turns Windows' device events into two plain .NET events, raised
 * on the system's own thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AudioLab.Audio
{
    public sealed class DeviceInfo
    {
        public string Id = "";
        public string Name = "";
        public DeviceFlow Flow;
        public bool IsDefault;
        /// <summary>PKEY_AudioEndpoint_FormFactor: 1 speakers, 3 headphones, 4 microphone…</summary>
        public int FormFactor;
    }

    /// <summary>
    /// A new BoostInfo reads as unsupported, so every failure path can simply return one.
    /// </summary>
    public sealed class BoostInfo
    {
        public bool Supported;
        public float MinDb;
        public float MaxDb;
        public float CurrentDb;
        public string Error;
    }

    /// <summary>
    /// One device's volume and meter; the controller keeps one per selected device and opens
    /// short-lived ones for presets, so Dispose releases the COM objects at once.
    /// </summary>
    public sealed class Endpoint : IDisposable
    {
        private IAudioEndpointVolume _volume;
        private IAudioMeterInformation _meter;

        internal Endpoint(IAudioEndpointVolume volume, IAudioMeterInformation meter)
        {
            _volume = volume;
            _meter = meter;
        }

        public float Volume
        {
            get
            {
                float level;
                _volume.GetMasterVolumeLevelScalar(out level);
                return level;
            }
            set { _volume.SetMasterVolumeLevelScalar(value, IntPtr.Zero); }
        }

        public bool Muted
        {
            get
            {
                bool muted;
                _volume.GetMute(out muted);
                return muted;
            }
            set { _volume.SetMute(value, IntPtr.Zero); }
        }

        public float Peak
        {
            get
            {
                float peak;
                _meter.GetPeakValue(out peak);
                return peak;
            }
        }

        public void Dispose()
        {
            CoreAudio.Release(_volume);
            CoreAudio.Release(_meter);
            _volume = null;
            _meter = null;
        }
    }

    public sealed class DeviceService : IDisposable
    {
        private IMMDeviceEnumerator _enumerator;
        private readonly NotificationClient _client;

        /// <summary>A device was added, removed or changed state.</summary>
        public event EventHandler DevicesChanged;
        public event EventHandler DefaultDeviceChanged;

        public DeviceService()
        {
            _enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            _client = new NotificationClient(this);
            _enumerator.RegisterEndpointNotificationCallback(_client);
        }

        /// <summary>Handed to SessionService, which opens the render device through it.</summary>
        internal IMMDeviceEnumerator Enumerator
        {
            get { return _enumerator; }
        }

        public List<DeviceInfo> GetDevices(DeviceFlow flow)
        {
            var list = new List<DeviceInfo>();
            string defaultId = GetDefaultId(flow, ERole.Console);
            IMMDeviceCollection collection;
            _enumerator.EnumAudioEndpoints(flow, CoreAudio.DeviceStateActive, out collection);
            try
            {
                int count;
                collection.GetCount(out count);
                for (int i = 0; i < count; i++)
                {
                    IMMDevice device;
                    collection.Item(i, out device);
                    try
                    {
                        string id;
                        device.GetId(out id);
                        var info = new DeviceInfo { Id = id, Flow = flow };
                        info.IsDefault = string.Equals(id, defaultId, StringComparison.OrdinalIgnoreCase);
                        ReadProperties(device, info);
                        list.Add(info);
                    }
                    finally { CoreAudio.Release(device); }
                }
            }
            finally { CoreAudio.Release(collection); }
            return list;
        }

        /// <summary>
        /// A device whose property store can't be read is still listed, under its id, so the user
        /// can pick it.
        /// </summary>
        private static void ReadProperties(IMMDevice device, DeviceInfo info)
        {
            info.Name = info.Id;
            IPropertyStore store = null;
            try
            {
                device.OpenPropertyStore(CoreAudio.StgmRead, out store);
                PropertyKey key = CoreAudio.DeviceFriendlyName;
                PropVariant value;
                store.GetValue(ref key, out value);
                if (value.VarType == CoreAudio.VtLpwstr && value.Value != IntPtr.Zero)
                    info.Name = Marshal.PtrToStringUni(value.Value);
                CoreAudio.PropVariantClear(ref value);

                key = CoreAudio.AudioEndpointFormFactor;
                store.GetValue(ref key, out value);
                if (value.VarType == CoreAudio.VtUi4) info.FormFactor = (int)(value.Value.ToInt64() & 0xFFFFFFFF);
                CoreAudio.PropVariantClear(ref value);
            }
            catch (Exception ex) { Log.Warn("device properties of " + info.Id + ": " + ex.Message); }
            finally { CoreAudio.Release(store); }
        }

        public string GetDefaultId(DeviceFlow flow, ERole role)
        {
            IMMDevice device = null;
            try
            {
                _enumerator.GetDefaultAudioEndpoint(flow, role, out device);
                string id;
                device.GetId(out id);
                return id ?? "";
            }
            catch (COMException)
            {
                // E_NOTFOUND: no active endpoint of that flow.
                return "";
            }
            finally { CoreAudio.Release(device); }
        }

        public Endpoint OpenEndpoint(string id)
        {
            IMMDevice device = null;
            IAudioEndpointVolume volume = null;
            try
            {
                _enumerator.GetDevice(id, out device);
                volume = CoreAudio.Activate<IAudioEndpointVolume>(device);
                var meter = CoreAudio.Activate<IAudioMeterInformation>(device);
                return new Endpoint(volume, meter);
            }
            catch (Exception ex)
            {
                CoreAudio.Release(volume);
                Log.Warn("open endpoint " + id + ": " + ex.Message);
                return null;
            }
            finally { CoreAudio.Release(device); }
        }

        /// <summary>
        /// Windows keeps one default per role, so all three are set to make the choice stick for
        /// every kind of app.
        /// </summary>
        public bool SetDefault(string id, DeviceFlow flow)
        {
            if (string.IsNullOrEmpty(id)) return false;
            IPolicyConfig policy = null;
            try
            {
                policy = (IPolicyConfig)new PolicyConfigClient();
                bool ok = true;
                foreach (ERole role in new[] { ERole.Console, ERole.Multimedia, ERole.Communications })
                {
                    int hr = policy.SetDefaultEndpoint(id, role);
                    if (hr < 0)
                    {
                        Log.Warn("set default " + flow + " " + role + " failed: 0x" + hr.ToString("X8"));
                        ok = false;
                    }
                }
                return ok;
            }
            catch (Exception ex)
            {
                Log.Error("set default device", ex);
                return false;
            }
            finally { CoreAudio.Release(policy); }
        }

        public BoostInfo GetBoost(string id)
        {
            var info = new BoostInfo();
            IAudioVolumeLevel level = null;
            try
            {
                level = FindBoost(id);
                if (level == null) return info;
                float min, max, step, current;
                level.GetLevelRange(0, out min, out max, out step);
                level.GetLevel(0, out current);
                info.Supported = true;
                info.MinDb = min;
                info.MaxDb = max;
                info.CurrentDb = current;
            }
            catch (Exception ex)
            {
                info.Supported = false;
                info.Error = ex.Message;
            }
            finally { CoreAudio.Release(level); }
            return info;
        }

        public bool SetBoost(string id, float db)
        {
            IAudioVolumeLevel level = null;
            try
            {
                level = FindBoost(id);
                if (level == null) return false;
                int channels;
                level.GetChannelCount(out channels);
                for (int c = 0; c < channels; c++) level.SetLevel(c, db, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("set boost: " + ex.Message);
                return false;
            }
            finally { CoreAudio.Release(level); }
        }

        /// <summary>
        /// The boost node lives in the adapter's topology, not the endpoint's: the capture
        /// endpoint's connector leads to the adapter's jack, where the microphone's signal enters,
        /// and the walk goes downstream from there towards the converter. Null when no part on the
        /// way is a boost with a volume level.
        /// </summary>
        private IAudioVolumeLevel FindBoost(string id)
        {
            IMMDevice device = null;
            IDeviceTopology topology = null;
            IConnector connector = null;
            IConnector connectedTo = null;
            try
            {
                _enumerator.GetDevice(id, out device);
                topology = CoreAudio.Activate<IDeviceTopology>(device);
                topology.GetConnector(0, out connector);
                connector.GetConnectedTo(out connectedTo);
                var start = connectedTo as IPart;
                if (start == null) return null;
                return SearchDownstream(start, new HashSet<string>(), 0);
            }
            finally
            {
                CoreAudio.Release(connectedTo);
                CoreAudio.Release(connector);
                CoreAudio.Release(topology);
                CoreAudio.Release(device);
            }
        }

        /// <summary>
        /// Depth-first through the outgoing parts; the visited set of global ids keeps a topology
        /// with loops from being walked forever.
        /// </summary>
        internal static IAudioVolumeLevel SearchDownstream(IPart part, HashSet<string> visited, int depth)
        {
            string globalId;
            part.GetGlobalId(out globalId);
            if (depth > 32 || !visited.Add(globalId ?? "")) return null;

            string name;
            part.GetName(out name);
            if (name != null && (name.IndexOf("Boost", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("부스트")))
            {
                try
                {
                    Guid iid = typeof(IAudioVolumeLevel).GUID;
                    object level;
                    part.Activate(CoreAudio.ClsctxAll, ref iid, out level);
                    return (IAudioVolumeLevel)level;
                }
                catch (COMException)
                {
                    // A part named like a boost but without a volume level: keep looking.
                }
                catch (InvalidCastException)
                {
                    // The same, answered with E_NOINTERFACE, which the runtime raises as this.
                }
            }

            IPartsList outgoing;
            try { part.EnumPartsOutgoing(out outgoing); }
            catch (COMException) { return null; }
            try
            {
                int count;
                outgoing.GetCount(out count);
                for (int i = 0; i < count; i++)
                {
                    IPart next;
                    outgoing.GetPart(i, out next);
                    IAudioVolumeLevel found = SearchDownstream(next, visited, depth + 1);
                    if (found != null) return found;
                    CoreAudio.Release(next);
                }
            }
            finally { CoreAudio.Release(outgoing); }
            return null;
        }

        public void Dispose()
        {
            if (_enumerator == null) return;
            try { _enumerator.UnregisterEndpointNotificationCallback(_client); }
            catch (Exception ex) { Log.Warn("unregister device callback: " + ex.Message); }
            CoreAudio.Release(_enumerator);
            _enumerator = null;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Windows calls this on its own thread and expects a quick return, so each callback only
        /// raises the matching event; the controller moves the work to the dispatcher.
        /// </summary>
        private sealed class NotificationClient : IMMNotificationClient
        {
            private readonly DeviceService _owner;

            public NotificationClient(DeviceService owner)
            {
                _owner = owner;
            }

            public void OnDeviceStateChanged(string deviceId, int newState)
            {
                _owner.Raise(_owner.DevicesChanged);
            }

            public void OnDeviceAdded(string deviceId)
            {
                _owner.Raise(_owner.DevicesChanged);
            }

            public void OnDeviceRemoved(string deviceId)
            {
                _owner.Raise(_owner.DevicesChanged);
            }

            public void OnDefaultDeviceChanged(DeviceFlow flow, ERole role, string defaultDeviceId)
            {
                _owner.Raise(_owner.DefaultDeviceChanged);
            }

            public void OnPropertyValueChanged(string deviceId, PropertyKey key)
            {
            }
        }
    }
}
