/*
 * Defines the two color themes, the saved device-volume presets and the per-user settings record.
 * The Palette factories build every color from hex text, optionally with a custom alpha, and hand
 * out frozen brushes. Prefs is stored as JSON in settings.json under the roaming application data
 * folder. Load reads that file, clamps numeric values into their ranges and rewrites older files
 * once, while Save writes the whole object back, presets included. Both log failures instead of
 * throwing.
 */
using System.Windows.Media;

namespace AudioLab
{
    /// <summary>
    /// Plain mutable fields let each factory fill them one by one; a new Palette holds transparent
    /// black in every color until a factory sets it.
    /// </summary>
    public sealed class Palette
    {
        public Color BgTop;
        public Color BgBottom;
        public Color Glow1;
        public Color Glow2;
        public Color CardBg;
        public Color CardBorder;
        public Color ElevatedBg;
        public Color Track;
        public Color TextPrimary;
        public Color TextSecondary;
        public Color TextMuted;
        public Color Accent;
        public Color Accent2;
        public Color MeterLow;
        public Color MeterMid;
        public Color MeterHigh;
        public Color Warn;
        public Color Danger;
        public Color NavActiveBg;
        public bool IsDark;

        public static Palette Dark()
        {
            Palette p = new Palette();
            p.IsDark = true;
            p.BgTop = C("#0A0F1E");
            p.BgBottom = C("#161235");
            p.Glow1 = A("#8B5CF6", 90);
            p.Glow2 = A("#22D3EE", 60);
            p.CardBg = A("#FFFFFF", 14);
            p.CardBorder = A("#FFFFFF", 38);
            p.ElevatedBg = A("#FFFFFF", 22);
            p.Track = A("#FFFFFF", 26);
            p.TextPrimary = C("#F8FAFC");
            p.TextSecondary = C("#A9B4CF");
            p.TextMuted = C("#6E7899");
            p.Accent = C("#8B5CF6");
            p.Accent2 = C("#22D3EE");
            p.MeterLow = C("#A3E635");
            p.MeterMid = C("#FACC15");
            p.MeterHigh = C("#F87171");
            p.Warn = C("#F59E0B");
            p.Danger = C("#F87171");
            p.NavActiveBg = A("#8B5CF6", 46);
            return p;
        }

        public static Palette Light()
        {
            Palette p = new Palette();
            p.IsDark = false;
            p.BgTop = C("#F3F5FB");
            p.BgBottom = C("#E3E8F6");
            p.Glow1 = A("#8B5CF6", 46);
            p.Glow2 = A("#0891B2", 36);
            // Alpha 235 of 255 leaves the light card about 92% opaque, while the elevated surface
            // at 255 is fully opaque.
            p.CardBg = A("#FFFFFF", 235);
            p.CardBorder = A("#0F172A", 26);
            p.ElevatedBg = A("#FFFFFF", 255);
            p.Track = A("#0F172A", 22);
            p.TextPrimary = C("#0F1729");
            p.TextSecondary = C("#465270");
            p.TextMuted = C("#77809A");
            p.Accent = C("#6D28D9");
            p.Accent2 = C("#0891B2");
            p.MeterLow = C("#65A30D");
            p.MeterMid = C("#CA8A04");
            p.MeterHigh = C("#DC2626");
            p.Warn = C("#B45309");
            p.Danger = C("#DC2626");
            p.NavActiveBg = A("#6D28D9", 30);
            return p;
        }

        /// <summary>
        /// Parses text with WPF's ColorConverter, so "#RRGGBB" gives a fully opaque color;
        /// malformed text throws.
        /// </summary>
        public static Color C(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Keeps the RGB of the hex color and replaces its alpha: A("#FFFFFF", 14) is white at
        /// 14/255, roughly 5% opacity.
        /// </summary>
        public static Color A(string hex, byte alpha)
        {
            Color c = C(hex);
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>
        /// Freezing makes the brush read-only and usable from any thread, so its color cannot be
        /// changed afterwards.
        /// </summary>
        public static SolidColorBrush B(Color c)
        {
            SolidColorBrush br = new SolidColorBrush(c);
            br.Freeze();
            return br;
        }

        /// <summary>
        /// Instance form of B; it reads no palette field, so the result depends only on the color
        /// passed in.
        /// </summary>
        public SolidColorBrush Brush(Color c)
        {
            return B(c);
        }
    }

    /// <summary>
    /// One device's saved state within a preset. Volume starts at 1.0 and the id and name start
    /// empty, so an entry missing those members in the JSON still has usable values.
    /// </summary>
    public sealed class PresetEntry
    {
        public string DeviceId = "";
        public string DeviceName = "";
        public int Flow;
        public float Volume = 1.0f;
        public bool Muted;
    }

    public sealed class Preset
    {
        public string Name = "";
        public System.Collections.Generic.List<PresetEntry> Entries = new System.Collections.Generic.List<PresetEntry>();
    }

    /// <summary>
    /// The field initializers are the defaults for a fresh install and for any member absent from
    /// the saved JSON, because the serializer only overwrites members it finds.
    /// </summary>
    public sealed class Prefs
    {
        public string Lang = "ko";
        public string Theme = "dark";
        public bool Autostart;
        public bool StartMinimized;
        public bool CloseToTray;
        public string CaptureId = "";
        public string MonitorOutputId = "";
        public double GainDb = 6.0;
        public int BufferMs = 20;
        public bool EqEnabled;
        public double LowGainDb;     // -12..+12 dB
        public double MidGainDb;     // -12..+12 dB
        public double HighGainDb;    // -12..+12 dB
        public bool GateEnabled;
        public double GateThresholdDb = -45.0; // -80..-6 dB
        public int SchemaVersion = 2;
        public string HotkeyMonitor = "Ctrl+Alt+M";
        public string HotkeyVolUp = "Ctrl+Alt+Up";
        public string HotkeyVolDown = "Ctrl+Alt+Down";
        public System.Collections.Generic.List<Preset> Presets = new System.Collections.Generic.List<Preset>();

        /// <summary>
        /// Copies only the equalizer and gate fields; gain and buffer values stay on Prefs.
        /// </summary>
        public AudioLab.Audio.DspSettings ToDspSettings()
        {
            AudioLab.Audio.DspSettings d = new AudioLab.Audio.DspSettings();
            d.EqEnabled = EqEnabled;
            d.LowGainDb = LowGainDb;
            d.MidGainDb = MidGainDb;
            d.HighGainDb = HighGainDb;
            d.GateEnabled = GateEnabled;
            d.GateThresholdDb = GateThresholdDb;
            return d;
        }

        /// <summary>
        /// Rebuilt on every access, creating the folder each time, so Load and Save still find a
        /// folder if it was removed while running.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "AudioLab");
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "settings.json");
            }
        }

        /// <summary>
        /// A missing file, a parse error or a null result all return a fresh Prefs with defaults;
        /// errors are logged.
        /// </summary>
        public static Prefs Load()
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    string text = System.IO.File.ReadAllText(FilePath);
                    System.Web.Script.Serialization.JavaScriptSerializer ser =
                        new System.Web.Script.Serialization.JavaScriptSerializer();
                    Prefs p = ser.Deserialize<Prefs>(text);
                    if (p != null)
                    {
                        if (p.Presets == null)
                        {
                            p.Presets = new System.Collections.Generic.List<Preset>();
                        }
                        // Version 1 files have CloseToTray forced off, are marked version 2 and
                        // written back at once, so this reset happens only once per settings file.
                        if (p.SchemaVersion < 2)
                        {
                            p.CloseToTray = false;
                            p.SchemaVersion = 2;
                            p.Save();
                        }
                        // A buffer below 5 ms is reset to the 20 ms default rather than raised to
                        // 5, so a stored 3 becomes 20.
                        if (p.BufferMs < 5)
                        {
                            p.BufferMs = 20;
                        }
                        // The remaining checks clamp to fixed ranges: gain 0..24 dB, gate
                        // threshold -80..-6 dB and each EQ band -12..+12 dB. For example, a stored
                        // gain of 30 loads as 24.
                        if (p.GainDb < 0.0)
                        {
                            p.GainDb = 0.0;
                        }
                        if (p.GainDb > 24.0)
                        {
                            p.GainDb = 24.0;
                        }
                        if (p.GateThresholdDb > -6.0)
                        {
                            p.GateThresholdDb = -6.0;
                        }
                        if (p.GateThresholdDb < -80.0)
                        {
                            p.GateThresholdDb = -80.0;
                        }
                        if (p.LowGainDb < -12.0)
                        {
                            p.LowGainDb = -12.0;
                        }
                        if (p.LowGainDb > 12.0)
                        {
                            p.LowGainDb = 12.0;
                        }
                        if (p.MidGainDb < -12.0)
                        {
                            p.MidGainDb = -12.0;
                        }
                        if (p.MidGainDb > 12.0)
                        {
                            p.MidGainDb = 12.0;
                        }
                        if (p.HighGainDb < -12.0)
                        {
                            p.HighGainDb = -12.0;
                        }
                        if (p.HighGainDb > 12.0)
                        {
                            p.HighGainDb = 12.0;
                        }
                        return p;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("failed to load settings", ex);
            }
            return new Prefs();
        }

        /// <summary>
        /// Writes every public field, presets included, replacing the whole file; a failure is
        /// logged and the in-memory values are kept.
        /// </summary>
        public void Save()
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer ser =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                string text = ser.Serialize(this);
                System.IO.File.WriteAllText(FilePath, text);
            }
            catch (System.Exception ex)
            {
                Log.Error("failed to save settings", ex);
            }
        }
    }
}
