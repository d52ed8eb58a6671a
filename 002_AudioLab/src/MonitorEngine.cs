/*
 * The mic monitor: a WASAPI shared-mode, event-driven pass-through from a capture endpoint to a
 * render endpoint, with gain, a three-band equalizer and a noise gate. Start hands the device ids to
 * a worker thread that opens both endpoints, reports back, and then loops: each capture packet is
 * mixed to mono, converted to the render rate when the two mix formats differ, processed, and
 * queued in a small FIFO that feeds the render buffer, which is written on every channel. The
 * worker owns every COM object of a run from creation to release, so they all live in its MTA
 * apartment and never cross to the UI thread. DspSettings carries the equalizer and gate values;
 * Biquad, LinearResampler and SampleFifo are the engine's DSP helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AudioLab.Audio
{
    /// <summary>Filled from Prefs by Prefs.ToDspSettings; the engine keeps its own copy.</summary>
    public class DspSettings
    {
        public bool EqEnabled;
        public double LowGainDb;
        public double MidGainDb;
        public double HighGainDb;
        public bool GateEnabled;
        public double GateThresholdDb = -45.0;

        internal DspSettings Clone()
        {
            return (DspSettings)MemberwiseClone();
        }
    }

    public sealed class MonitorEngine : IDisposable
    {
        private const double LowShelfHz = 200.0;
        private const double MidPeakHz = 1000.0;
        private const double MidPeakQ = 1.0;
        private const double HighShelfHz = 5000.0;
        private const double GateAttackSec = 0.002;
        private const double GateReleaseSec = 0.060;
        private const double GateDetectorSec = 0.030;
        /// <summary>The gate closes 3 dB below where it opens, so a level near the threshold doesn't chatter.</summary>
        private const double GateHysteresis = 0.7079;
        /// <summary>
        /// Below -60 dB the closing gate snaps to zero, so a closed gate is true silence; the
        /// signal it cuts is already under the threshold, so the step is inaudible.
        /// </summary>
        private const double GateFloor = 1e-3;
        private const double PeakDecaySec = 0.2;
        private const int MinBufferMs = 3;
        private const int MaxBufferMs = 1000;
        private const int OpenTimeoutMs = 5000;
        private const int JoinTimeoutMs = 3000;
        private const int WaitTimeoutMs = 500;

        // Settings written by the UI thread under _settingsLock; the version tells Process to
        // copy them before its next packet.
        private readonly object _settingsLock = new object();
        private double _gainDb;
        private DspSettings _dsp = new DspSettings();
        private volatile int _settingsVersion;

        // Processing state, touched only by the thread that calls Process.
        private int _appliedVersion = -1;
        private int _designRate;
        private double _targetGain;
        private double _currentGain = -1.0;
        private bool _eqOn;
        private bool _gateOn;
        private double _gateOpenLevel;
        private double _gateCloseLevel;
        private double _gateEnv;
        private double _gateGain = 1.0;
        private bool _gateOpen = true;
        private double _attackCoef;
        private double _releaseCoef;
        private double _detectorDecay;
        private readonly Biquad _low = new Biquad();
        private readonly Biquad _mid = new Biquad();
        private readonly Biquad _high = new Biquad();

        // Read by the UI thread about 30 times a second.
        private volatile float _peakIn;
        private volatile float _peakOut;
        private double _latencyMs;
        private volatile string _error;

        // The current run; only Start, Stop and Dispose (UI thread) touch this field.
        private Session _session;

        /// <summary>
        /// Raised on the worker thread when the stream ends by itself (device removed or
        /// invalidated, or the worker failing), never by Stop; the argument is the reason, also
        /// left in Error.
        /// </summary>
        public event EventHandler<string> Stopped;

        public string Error
        {
            get { return _error; }
            private set { _error = value; }
        }

        public float PeakIn
        {
            get { return _peakIn; }
        }

        public float PeakOut
        {
            get { return _peakOut; }
        }

        public double LatencyMs
        {
            get { return Interlocked.CompareExchange(ref _latencyMs, 0.0, 0.0); }
        }

        public bool Start(string captureId, string renderId, int bufferMs, double gainDb)
        {
            Stop();
            SetGainDb(gainDb);
            Error = null;
            if (bufferMs < MinBufferMs) bufferMs = MinBufferMs;
            if (bufferMs > MaxBufferMs) bufferMs = MaxBufferMs;

            var s = new Session(captureId, renderId, bufferMs);
            var t = new Thread(Run);
            t.IsBackground = true;
            t.Name = "AudioLab monitor";
            t.SetApartmentState(ApartmentState.MTA);
            s.Thread = t;
            t.Start(s);

            if (!s.Ready.WaitOne(OpenTimeoutMs))
            {
                // The worker is left to finish opening and then exit on its own, releasing
                // whatever it opened.
                lock (s) s.StopRequested = true;
                s.StopEvent.Set();
                Error = "opening the audio devices timed out";
                return false;
            }
            if (!s.Ok)
            {
                if (t.Join(JoinTimeoutMs))
                {
                    s.StopEvent.Dispose();
                    s.Ready.Dispose();
                }
                Error = s.Error ?? "the monitor could not start";
                return false;
            }
            _session = s;
            return true;
        }

        public void Stop()
        {
            Session s = _session;
            _session = null;
            if (s != null)
            {
                lock (s) s.StopRequested = true;
                s.StopEvent.Set();
                if (s.Thread != Thread.CurrentThread && s.Thread.Join(JoinTimeoutMs))
                {
                    s.StopEvent.Dispose();
                    s.Ready.Dispose();
                }
            }
            ResetMeters();
        }

        public void Dispose()
        {
            Stop();
        }

        public void SetGainDb(double gainDb)
        {
            lock (_settingsLock)
            {
                _gainDb = gainDb;
                _settingsVersion++;
            }
        }

        public void ApplyDsp(DspSettings settings)
        {
            if (settings == null) return;
            DspSettings copy = settings.Clone();
            lock (_settingsLock)
            {
                _dsp = copy;
                _settingsVersion++;
            }
        }

        /// <summary>
        /// One packet of mono samples at sampleRate, processed in place: gain, then EQ, then the
        /// gate, whose detector listens to the input before gain so the threshold means the mic
        /// level. Output is clipped to full scale. Updates PeakIn and PeakOut.
        /// </summary>
        internal void Process(float[] mono, int count, int sampleRate)
        {
            if (mono == null || sampleRate <= 0) return;
            if (count > mono.Length) count = mono.Length;
            if (count <= 0) return;
            SyncSettings(sampleRate);

            // A gain change ramps across the packet instead of stepping, so turning the knob
            // doesn't crackle.
            double gain = _currentGain < 0 ? _targetGain : _currentGain;
            double gainStep = (_targetGain - gain) / count;
            double inPeak = 0, outPeak = 0;
            for (int i = 0; i < count; i++)
            {
                double x = mono[i];
                double ax = Math.Abs(x);
                if (ax > inPeak) inPeak = ax;
                gain += gainStep;
                double y = x * gain;
                if (_eqOn) y = _high.Process(_mid.Process(_low.Process(y)));
                if (_gateOn)
                {
                    _gateEnv = ax > _gateEnv ? ax : _gateEnv * _detectorDecay;
                    if (_gateEnv >= _gateOpenLevel) _gateOpen = true;
                    else if (_gateEnv < _gateCloseLevel) _gateOpen = false;
                    if (_gateOpen)
                    {
                        _gateGain += (1.0 - _gateGain) * _attackCoef;
                    }
                    else
                    {
                        _gateGain -= _gateGain * _releaseCoef;
                        if (_gateGain < GateFloor) _gateGain = 0.0;
                    }
                    y *= _gateGain;
                }
                if (y > 1.0) y = 1.0;
                else if (y < -1.0) y = -1.0;
                else if (double.IsNaN(y)) y = 0.0;
                mono[i] = (float)y;
                double ay = Math.Abs(y);
                if (ay > outPeak) outPeak = ay;
            }
            _currentGain = _targetGain;
            _low.Flush();
            _mid.Flush();
            _high.Flush();

            double decay = Math.Exp(-count / (sampleRate * PeakDecaySec));
            _peakIn = (float)Math.Max(inPeak, _peakIn * decay);
            _peakOut = (float)Math.Max(outPeak, _peakOut * decay);
        }

        private void SyncSettings(int sampleRate)
        {
            if (_settingsVersion == _appliedVersion && sampleRate == _designRate) return;
            double gainDb;
            DspSettings d;
            int version;
            lock (_settingsLock)
            {
                gainDb = _gainDb;
                d = _dsp;
                version = _settingsVersion;
            }
            if (sampleRate != _designRate)
            {
                _low.Reset();
                _mid.Reset();
                _high.Reset();
                _attackCoef = 1.0 - Math.Exp(-1.0 / (GateAttackSec * sampleRate));
                _releaseCoef = 1.0 - Math.Exp(-1.0 / (GateReleaseSec * sampleRate));
                _detectorDecay = Math.Exp(-1.0 / (GateDetectorSec * sampleRate));
                _designRate = sampleRate;
            }
            _targetGain = DbToLinear(gainDb);
            _eqOn = d.EqEnabled;
            if (_eqOn)
            {
                _low.SetLowShelf(sampleRate, LowShelfHz, d.LowGainDb);
                _mid.SetPeaking(sampleRate, MidPeakHz, MidPeakQ, d.MidGainDb);
                _high.SetHighShelf(sampleRate, HighShelfHz, d.HighGainDb);
            }
            else
            {
                _low.Reset();
                _mid.Reset();
                _high.Reset();
            }
            _gateOn = d.GateEnabled;
            _gateOpenLevel = DbToLinear(d.GateThresholdDb);
            _gateCloseLevel = _gateOpenLevel * GateHysteresis;
            if (!_gateOn)
            {
                // Re-enabling then starts from an open gate and fades out if the input is quiet.
                _gateGain = 1.0;
                _gateOpen = true;
                _gateEnv = 0.0;
            }
            _appliedVersion = version;
        }

        private static double DbToLinear(double db)
        {
            return Math.Pow(10.0, db / 20.0);
        }

        private void ResetMeters()
        {
            _peakIn = 0f;
            _peakOut = 0f;
            Interlocked.Exchange(ref _latencyMs, 0.0);
        }

        // ---- Worker ----

        private void Run(object state)
        {
            var s = (Session)state;
            string fault = null;
            IntPtr mmcss = IntPtr.Zero;
            try
            {
                string err = Open(s);
                if (err != null)
                {
                    s.Error = err;
                    return;
                }
                s.Ok = true;
                s.Ready.Set();
                mmcss = EnterProAudio();
                fault = Loop(s);
            }
            catch (Exception ex)
            {
                if (s.Ok) fault = "monitor worker failed: " + ex.Message;
                else s.Error = "monitor could not start: " + ex.Message;
            }
            finally
            {
                LeaveProAudio(mmcss);
                Close(s);
                s.Ready.Set();
            }
            if (fault != null) RaiseStopped(s, fault);
        }

        private string Open(Session s)
        {
            s.Enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            string err = OpenEndpoint(s, s.Capture, s.CaptureId, typeof(IAudioCaptureClient).GUID);
            if (err != null) return err;
            err = OpenEndpoint(s, s.Render, s.RenderId, typeof(IAudioRenderClient).GUID);
            if (err != null) return err;
            s.CaptureClient = (IAudioCaptureClient)s.Capture.Service;
            s.RenderClient = (IAudioRenderClient)s.Render.Service;

            if (s.Capture.Rate != s.Render.Rate) s.Resampler = new LinearResampler(s.Capture.Rate, s.Render.Rate);
            s.Fifo = new SampleFifo(s.Render.Rate);
            s.MaxWaitFrames = Math.Max(s.Render.BufferFrames, s.Render.Rate * s.BufferMs / 1000);

            // A render buffer full of silence gives the first capture packets a cushion, so the
            // render stream doesn't underrun while the capture stream gets going.
            IntPtr data;
            int hr = s.RenderClient.GetBuffer((uint)s.Render.BufferFrames, out data);
            if (hr < 0) return Failed("IAudioRenderClient.GetBuffer", s.Render, hr);
            hr = s.RenderClient.ReleaseBuffer((uint)s.Render.BufferFrames, Wasapi.BufferFlagsSilent);
            if (hr < 0) return Failed("IAudioRenderClient.ReleaseBuffer", s.Render, hr);

            hr = s.Capture.Client.Start();
            if (hr < 0) return Failed("IAudioClient.Start", s.Capture, hr);
            s.Capture.Started = true;
            hr = s.Render.Client.Start();
            if (hr < 0) return Failed("IAudioClient.Start", s.Render, hr);
            s.Render.Started = true;
            return null;
        }

        private static string OpenEndpoint(Session s, Endpoint ep, string id, Guid serviceIid)
        {
            if (string.IsNullOrEmpty(id)) return "no " + ep.Name + " device selected";
            try
            {
                s.Enumerator.GetDevice(id, out ep.Device);
            }
            catch (COMException ex)
            {
                return ep.Name + " device not found (" + Wasapi.Describe(ex.ErrorCode) + ")";
            }
            int state;
            ep.Device.GetState(out state);
            if ((state & CoreAudio.DeviceStateActive) == 0)
                return ep.Name + " device is not active (state 0x" + state.ToString("X") + ")";
            try
            {
                ep.Client = CoreAudio.Activate<IAudioClient>(ep.Device);
            }
            catch (COMException ex)
            {
                return "IMMDevice.Activate(IAudioClient) (" + ep.Name + ") failed: " + Wasapi.Describe(ex.ErrorCode);
            }

            IntPtr format;
            int hr = ep.Client.GetMixFormat(out format);
            if (hr < 0) return Failed("IAudioClient.GetMixFormat", ep, hr);
            try
            {
                WaveFormatEx wf;
                string why = Wasapi.CheckFloat32(format, out wf);
                if (why != null) return ep.Name + " " + why;
                ep.Channels = wf.Channels;
                ep.Rate = (int)wf.SamplesPerSec;
                hr = ep.Client.Initialize(AudioClientShareMode.Shared, Wasapi.StreamFlagsEventCallback,
                    s.BufferMs * Wasapi.ReferenceTimePerMs, 0, format, IntPtr.Zero);
                if (hr < 0) return Failed("IAudioClient.Initialize", ep, hr);
            }
            finally
            {
                Marshal.FreeCoTaskMem(format);
            }

            uint frames;
            hr = ep.Client.GetBufferSize(out frames);
            if (hr < 0) return Failed("IAudioClient.GetBufferSize", ep, hr);
            ep.BufferFrames = (int)frames;
            hr = ep.Client.GetStreamLatency(out ep.LatencyHns);
            if (hr < 0) return Failed("IAudioClient.GetStreamLatency", ep, hr);
            hr = ep.Client.SetEventHandle(ep.Event.SafeWaitHandle.DangerousGetHandle());
            if (hr < 0) return Failed("IAudioClient.SetEventHandle", ep, hr);
            hr = ep.Client.GetService(ref serviceIid, out ep.Service);
            if (hr < 0) return Failed("IAudioClient.GetService", ep, hr);
            return null;
        }

        private static string Failed(string call, Endpoint ep, int hr)
        {
            return call + " (" + ep.Name + ") failed: " + Wasapi.Describe(hr);
        }

        /// <summary>
        /// Wakes on either stream's event and does both jobs each time, so a late capture event
        /// still leaves the render buffer topped up. The timeout only guards against a device that
        /// stops signalling; the next call on it then reports the failure. Returns the reason when
        /// the stream ends by itself, null when Stop ended it.
        /// </summary>
        private string Loop(Session s)
        {
            var handles = new WaitHandle[] { s.StopEvent, s.Capture.Event, s.Render.Event };
            while (true)
            {
                int w = WaitHandle.WaitAny(handles, WaitTimeoutMs);
                if (w == 0 || s.StopRequested) return null;
                string err = DrainCapture(s);
                if (err == null) err = FillRender(s);
                if (err != null) return err;
            }
        }

        private string DrainCapture(Session s)
        {
            while (true)
            {
                uint next;
                int hr = s.CaptureClient.GetNextPacketSize(out next);
                if (hr < 0) return StreamFault("IAudioCaptureClient.GetNextPacketSize", s.Capture, hr);
                if (next == 0) return null;

                IntPtr data;
                uint frames, flags;
                ulong devicePosition, qpcPosition;
                hr = s.CaptureClient.GetBuffer(out data, out frames, out flags, out devicePosition, out qpcPosition);
                if (hr < 0) return StreamFault("IAudioCaptureClient.GetBuffer", s.Capture, hr);
                if (hr == Wasapi.AudclntSBufferEmpty) return null;

                int n = (int)frames;
                int ch = s.Capture.Channels;
                s.CaptureMono = Ensure(s.CaptureMono, n);
                if ((flags & Wasapi.BufferFlagsSilent) != 0 || n == 0)
                {
                    Array.Clear(s.CaptureMono, 0, n);
                }
                else
                {
                    s.CaptureFrames = Ensure(s.CaptureFrames, n * ch);
                    Marshal.Copy(data, s.CaptureFrames, 0, n * ch);
                    MixToMono(s.CaptureFrames, n, ch, s.CaptureMono);
                }
                hr = s.CaptureClient.ReleaseBuffer(frames);
                if (hr < 0) return StreamFault("IAudioCaptureClient.ReleaseBuffer", s.Capture, hr);
                if (n == 0) return null;

                float[] mono = s.CaptureMono;
                int m = n;
                if (s.Resampler != null)
                {
                    s.Resampled = Ensure(s.Resampled, s.Resampler.MaxOutput(n));
                    m = s.Resampler.Process(s.CaptureMono, n, s.Resampled);
                    mono = s.Resampled;
                }
                Process(mono, m, s.Render.Rate);
                s.Fifo.Write(mono, m);
            }
        }

        private string FillRender(Session s)
        {
            uint padding;
            int hr = s.Render.Client.GetCurrentPadding(out padding);
            if (hr < 0) return StreamFault("IAudioClient.GetCurrentPadding", s.Render, hr);
            int queued = (int)padding;
            int n = Math.Min(s.Render.BufferFrames - queued, s.Fifo.Count);
            if (n > 0)
            {
                IntPtr data;
                hr = s.RenderClient.GetBuffer((uint)n, out data);
                if (hr < 0) return StreamFault("IAudioRenderClient.GetBuffer", s.Render, hr);
                int ch = s.Render.Channels;
                s.RenderMono = Ensure(s.RenderMono, n);
                s.RenderFrames = Ensure(s.RenderFrames, n * ch);
                s.Fifo.Read(s.RenderMono, n);
                for (int i = 0, k = 0; i < n; i++)
                {
                    float v = s.RenderMono[i];
                    for (int c = 0; c < ch; c++) s.RenderFrames[k++] = v;
                }
                Marshal.Copy(s.RenderFrames, 0, data, n * ch);
                hr = s.RenderClient.ReleaseBuffer((uint)n, 0);
                if (hr < 0) return StreamFault("IAudioRenderClient.ReleaseBuffer", s.Render, hr);
                queued += n;
            }
            // When the capture clock runs faster than the render clock the FIFO creeps up; past
            // one render buffer of waiting audio, half of it is dropped at once, one short skip
            // every few minutes instead of a growing delay.
            if (s.Fifo.Count > s.MaxWaitFrames) s.Fifo.Discard(s.Fifo.Count - s.MaxWaitFrames / 2);

            double latency = (s.Capture.LatencyHns + s.Render.LatencyHns) / (double)Wasapi.ReferenceTimePerMs
                + (s.Fifo.Count + queued) * 1000.0 / s.Render.Rate;
            Interlocked.Exchange(ref _latencyMs, latency);
            return null;
        }

        private static string StreamFault(string call, Endpoint ep, int hr)
        {
            if (hr == Wasapi.AudclntEDeviceInvalidated)
                return "the " + ep.Name + " device was removed or changed (" + Wasapi.Describe(hr) + ")";
            return Failed(call, ep, hr);
        }

        private static void MixToMono(float[] frames, int n, int channels, float[] mono)
        {
            if (channels == 1)
            {
                Array.Copy(frames, mono, n);
                return;
            }
            float scale = 1f / channels;
            for (int i = 0, k = 0; i < n; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++) sum += frames[k++];
                mono[i] = sum * scale;
            }
        }

        private static float[] Ensure(float[] buffer, int size)
        {
            return buffer != null && buffer.Length >= size ? buffer : new float[Math.Max(size, 1024)];
        }

        private static void Close(Session s)
        {
            Endpoint[] eps = { s.Capture, s.Render };
            foreach (Endpoint ep in eps)
            {
                if (ep.Started)
                {
                    try
                    {
                        ep.Client.Stop();
                    }
                    catch
                    {
                    }
                    ep.Started = false;
                }
            }
            s.CaptureClient = null;
            s.RenderClient = null;
            foreach (Endpoint ep in eps)
            {
                CoreAudio.Release(ep.Service);
                CoreAudio.Release(ep.Client);
                CoreAudio.Release(ep.Device);
                ep.Service = null;
                ep.Client = null;
                ep.Device = null;
                // The events go only after the clients that signal them are released.
                ep.Event.Dispose();
            }
            CoreAudio.Release(s.Enumerator);
            s.Enumerator = null;
        }

        private void RaiseStopped(Session s, string reason)
        {
            lock (s)
            {
                if (s.StopRequested) return;
            }
            Error = reason;
            ResetMeters();
            Log.Warn("monitor stopped: " + reason);
            EventHandler<string> h = Stopped;
            if (h == null) return;
            try
            {
                h(this, reason);
            }
            catch (Exception ex)
            {
                Log.Error("monitor Stopped handler failed", ex);
            }
        }

        [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex);

        [DllImport("avrt.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);

        /// <summary>
        /// MMCSS scheduling keeps the worker on time while the UI is busy; without it (no avrt.dll,
        /// service off) the monitor still runs, only more prone to glitches.
        /// </summary>
        private static IntPtr EnterProAudio()
        {
            try
            {
                int taskIndex = 0;
                return AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private static void LeaveProAudio(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try
            {
                AvRevertMmThreadCharacteristics(handle);
            }
            catch
            {
            }
        }

        private sealed class Endpoint
        {
            public readonly string Name;
            public readonly AutoResetEvent Event = new AutoResetEvent(false);
            public IMMDevice Device;
            public IAudioClient Client;
            public object Service;
            public int Channels;
            public int Rate;
            public int BufferFrames;
            public long LatencyHns;
            public bool Started;

            public Endpoint(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// One run of the worker. Ok and Error are written before Ready is set, which orders them
        /// for Start; the COM fields and buffers belong to the worker thread alone.
        /// </summary>
        private sealed class Session
        {
            public readonly string CaptureId;
            public readonly string RenderId;
            public readonly int BufferMs;
            public readonly ManualResetEvent StopEvent = new ManualResetEvent(false);
            public readonly ManualResetEvent Ready = new ManualResetEvent(false);
            public readonly Endpoint Capture = new Endpoint("capture");
            public readonly Endpoint Render = new Endpoint("render");
            public volatile bool StopRequested;
            public bool Ok;
            public string Error;
            public Thread Thread;
            public IMMDeviceEnumerator Enumerator;
            public IAudioCaptureClient CaptureClient;
            public IAudioRenderClient RenderClient;
            public LinearResampler Resampler;
            public SampleFifo Fifo;
            public int MaxWaitFrames;
            public float[] CaptureFrames;
            public float[] CaptureMono;
            public float[] Resampled;
            public float[] RenderMono;
            public float[] RenderFrames;

            public Session(string captureId, string renderId, int bufferMs)
            {
                CaptureId = captureId;
                RenderId = renderId;
                BufferMs = bufferMs;
            }
        }
    }

    /// <summary>
    /// RBJ audio-EQ-cookbook biquad, transposed direct form II in double precision; a band at
    /// 0 dB reduces to a pass-through.
    /// </summary>
    internal sealed class Biquad
    {
        private double _b0 = 1.0, _b1, _b2, _a1, _a2;
        private double _z1, _z2;

        public void SetLowShelf(int sampleRate, double freq, double gainDb)
        {
            double a = Math.Pow(10.0, gainDb / 40.0);
            double w0 = 2.0 * Math.PI * Clamp(freq, sampleRate) / sampleRate;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / 2.0 * Math.Sqrt(2.0); // shelf slope S = 1
            double k = 2.0 * Math.Sqrt(a) * alpha;
            Set(a * ((a + 1) - (a - 1) * cos + k),
                2 * a * ((a - 1) - (a + 1) * cos),
                a * ((a + 1) - (a - 1) * cos - k),
                (a + 1) + (a - 1) * cos + k,
                -2 * ((a - 1) + (a + 1) * cos),
                (a + 1) + (a - 1) * cos - k);
        }

        public void SetHighShelf(int sampleRate, double freq, double gainDb)
        {
            double a = Math.Pow(10.0, gainDb / 40.0);
            double w0 = 2.0 * Math.PI * Clamp(freq, sampleRate) / sampleRate;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / 2.0 * Math.Sqrt(2.0);
            double k = 2.0 * Math.Sqrt(a) * alpha;
            Set(a * ((a + 1) + (a - 1) * cos + k),
                -2 * a * ((a - 1) + (a + 1) * cos),
                a * ((a + 1) + (a - 1) * cos - k),
                (a + 1) - (a - 1) * cos + k,
                2 * ((a - 1) - (a + 1) * cos),
                (a + 1) - (a - 1) * cos - k);
        }

        public void SetPeaking(int sampleRate, double freq, double q, double gainDb)
        {
            double a = Math.Pow(10.0, gainDb / 40.0);
            double w0 = 2.0 * Math.PI * Clamp(freq, sampleRate) / sampleRate;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / (2.0 * q);
            Set(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
        }

        public double Process(double x)
        {
            double y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }

        public void Reset()
        {
            _z1 = 0.0;
            _z2 = 0.0;
        }

        /// <summary>
        /// Zeroes a decayed state once per packet, so silence doesn't leave the filter running
        /// on denormals, which are slow on x86.
        /// </summary>
        public void Flush()
        {
            if (Math.Abs(_z1) < 1e-20) _z1 = 0.0;
            if (Math.Abs(_z2) < 1e-20) _z2 = 0.0;
        }

        private void Set(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;
        }

        /// <summary>Keeps a band below Nyquist at low sample rates, where the design would fold over.</summary>
        private static double Clamp(double freq, int sampleRate)
        {
            return Math.Min(freq, sampleRate * 0.45);
        }
    }

    /// <summary>
    /// Linear-interpolation rate converter for a mono stream, carrying its position and last
    /// sample across packets so packet edges join without a step. Plenty for monitoring a voice.
    /// </summary>
    internal sealed class LinearResampler
    {
        private readonly double _step;
        private double _pos;
        private float _prev;

        public LinearResampler(int inRate, int outRate)
        {
            _step = (double)inRate / outRate;
        }

        public int MaxOutput(int inCount)
        {
            return (int)Math.Ceiling(inCount / _step) + 2;
        }

        /// <summary>
        /// Position 0 is the previous packet's last sample and position k is input[k - 1], so
        /// each output interpolates between two neighbours that are always available.
        /// </summary>
        public int Process(float[] input, int count, float[] output)
        {
            if (count <= 0) return 0;
            int o = 0;
            double pos = _pos;
            while (pos < count)
            {
                int i = (int)pos;
                double frac = pos - i;
                float a = i == 0 ? _prev : input[i - 1];
                float b = input[i];
                output[o++] = (float)(a + (b - a) * frac);
                pos += _step;
            }
            _pos = pos - count;
            _prev = input[count - 1];
            return o;
        }
    }

    /// <summary>Ring buffer of processed samples waiting for room in the render buffer.</summary>
    internal sealed class SampleFifo
    {
        private readonly float[] _buffer;
        private int _read;
        private int _count;

        public SampleFifo(int capacity)
        {
            _buffer = new float[Math.Max(capacity, 1)];
        }

        public int Count
        {
            get { return _count; }
        }

        /// <summary>When full, the oldest samples make room: newer audio matters more live.</summary>
        public void Write(float[] source, int count)
        {
            int offset = 0;
            if (count > _buffer.Length)
            {
                offset = count - _buffer.Length;
                count = _buffer.Length;
            }
            if (_count + count > _buffer.Length) Discard(_count + count - _buffer.Length);
            int write = (_read + _count) % _buffer.Length;
            int first = Math.Min(count, _buffer.Length - write);
            Array.Copy(source, offset, _buffer, write, first);
            Array.Copy(source, offset + first, _buffer, 0, count - first);
            _count += count;
        }

        public int Read(float[] target, int count)
        {
            count = Math.Min(count, _count);
            int first = Math.Min(count, _buffer.Length - _read);
            Array.Copy(_buffer, _read, target, 0, first);
            Array.Copy(_buffer, 0, target, first, count - first);
            Discard(count);
            return count;
        }

        public void Discard(int count)
        {
            count = Math.Min(Math.Max(count, 0), _count);
            _read = (_read + count) % _buffer.Length;
            _count -= count;
        }
    }
}
