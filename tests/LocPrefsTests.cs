/*
 * Tests of the app's language table and its settings file. Prefs lives in the roaming application
 * data folder, which Mono takes from XDG_CONFIG_HOME on every call, so each test points that at a
 * temporary folder of its own.
 */
using System;
using System.IO;
using Xunit;

namespace AudioLab.Tests
{
    public class LocPrefsTests
    {
        [Fact]
        public void LocPicksLanguageFormatsAndEchoesUnknownKeys()
        {
            // The try/finally puts the language back to Korean afterward, because Loc's choice is
            // static and other tests read it.
            try
            {
                // Expects a mixed-case tag with a region to reduce to the bare language "en".
                Loc.SetLang("EN-us");
                Assert.Equal("en", Loc.Lang);
                // F fills the count into the English template, so 3 gives "3 sessions".
                Assert.Equal("3 sessions", Loc.F("mixer.count", 3));
                Assert.Equal("Apply", Loc.T("common.apply"));
                // The test expects "ja" to end up as Korean: IsKorean turns true, and the same
                // keys then return their Korean text.
                Loc.SetLang("ja");
                Assert.True(Loc.IsKorean);
                Assert.Equal("3개 세션", Loc.F("mixer.count", 3));
                Assert.Equal("적용", Loc.T("common.apply"));
                // A key missing from the table comes back unchanged rather than raising an error.
                Assert.Equal("no.such.key", Loc.T("no.such.key"));
            }
            finally { Loc.SetLang("ko"); }
        }

        /// <summary>
        /// Gives each test its own settings folder. Prefs is expected at
        /// &lt;XDG_CONFIG_HOME&gt;/AudioLab/settings.json, so that folder is created first. The
        /// variable is cleared and the tree deleted even when the test fails.
        /// </summary>
        private static void WithConfigHome(Action<string> test)
        {
            string home = Path.Combine(Path.GetTempPath(), "audiolab-prefs-" + Guid.NewGuid().ToString("N"));
            string settings = Path.Combine(Path.Combine(home, "AudioLab"), "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try { test(settings); }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void LoadClampsValuesAndRewritesSchemaOneOnce()
        {
            WithConfigHome(delegate(string settings)
            {
                // Writes a version 1 file with CloseToTray set and every number outside its
                // allowed range except HighGainDb.
                File.WriteAllText(settings, "{\"SchemaVersion\":1,\"CloseToTray\":true,\"BufferMs\":3,\"GainDb\":30," +
                    "\"GateThresholdDb\":-2,\"LowGainDb\":-20,\"MidGainDb\":20,\"HighGainDb\":5}");
                Prefs p = Prefs.Load();
                // Loading version 1 drops CloseToTray to false, moves to version 2 and saves at
                // once. The numbers come back at the clamp limits: BufferMs 3 rises to 20, GainDb
                // 30 falls to 24, a gate of -2 falls to -6, and the low and mid bands go to -12
                // and 12. HighGainDb 5 is within range and kept.
                Assert.False(p.CloseToTray);
                Assert.Equal(2, p.SchemaVersion);
                Assert.Equal(20, p.BufferMs);
                Assert.Equal(24.0, p.GainDb);
                Assert.Equal(-6.0, p.GateThresholdDb);
                Assert.Equal(-12.0, p.LowGainDb);
                Assert.Equal(12.0, p.MidGainDb);
                Assert.Equal(5.0, p.HighGainDb);
                Assert.Contains("\"SchemaVersion\":2", File.ReadAllText(settings));

                // Once at version 2, a close-to-tray choice is kept.
                p.CloseToTray = true;
                // This save writes version 2, so the next load leaves CloseToTray alone.
                p.Save();
                Assert.True(Prefs.Load().CloseToTray);

                // A fresh install's settings are already at version 2, so the choice is kept too.
                new Prefs { CloseToTray = true }.Save();
                Assert.True(Prefs.Load().CloseToTray);
            });
        }

        [Fact]
        public void PresetSurvivesSaveAndLoad()
        {
            WithConfigHome(delegate(string settings)
            {
                var p = new Prefs();
                var preset = new Preset { Name = "Night" };
                // Flow 1, a volume of 0.25 and Muted true all differ from the defaults, so a field
                // lost in the round trip fails one of the checks below.
                preset.Entries.Add(new PresetEntry { DeviceId = "{0.0.1}.{mic}", DeviceName = "Mic", Flow = 1, Volume = 0.25f, Muted = true });
                p.Presets.Add(preset);
                p.Save();

                Prefs loaded = Prefs.Load();
                Assert.Single(loaded.Presets);
                Assert.Equal("Night", loaded.Presets[0].Name);
                PresetEntry e = loaded.Presets[0].Entries[0];
                Assert.Equal("{0.0.1}.{mic}", e.DeviceId);
                Assert.Equal(1, e.Flow);
                Assert.Equal(0.25f, e.Volume);
                Assert.True(e.Muted);
            });
        }
    }
}
