/*
 * Tests of the monitor engine's per-packet processing (gain, equalizer, gate), driven with made-up
 * tones through MonitorEngine.Process. No stream is started, so no COM object is touched and the
 * tests run under Mono.
 */
using System;
using AudioLab.Audio;
using Xunit;

namespace AudioLab.Tests
{
    public class MonitorEngineTests
    {
        private const int Rate = 48000;

        /// <summary>
        /// Returns count samples of a sine at hz, sampled at 48 kHz. For example, 440 Hz at
        /// amplitude 0.25 peaks at 0.25.
        /// </summary>
        private static float[] Tone(double hz, double amplitude, int count)
        {
            var s = new float[count];
            for (int i = 0; i < count; i++) s[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate));
            return s;
        }

        /// <summary>Feeds the signal in 10 ms packets, as the worker would.</summary>
        private static float[] Run(MonitorEngine engine, float[] input)
        {
            // Works on a clone so the caller's input stays intact for comparison.
            var output = (float[])input.Clone();
            // 480 samples is 10 ms at 48 kHz.
            var packet = new float[480];
            for (int start = 0; start < output.Length; start += packet.Length)
            {
                // The last packet may be short. 48000 samples split evenly, but a length like 4810
                // leaves a final 10, and only those n samples are processed and copied back.
                int n = Math.Min(packet.Length, output.Length - start);
                Array.Copy(output, start, packet, 0, n);
                engine.Process(packet, n, Rate);
                Array.Copy(packet, 0, output, start, n);
            }
            return output;
        }

        /// <summary>
        /// Root mean square from index from to the end, so a test can skip the stretch where
        /// filters or the gate are still settling.
        /// </summary>
        private static double Rms(float[] s, int from)
        {
            double sum = 0;
            for (int i = from; i < s.Length; i++) sum += s[i] * s[i];
            return Math.Sqrt(sum / (s.Length - from));
        }

        private static double Peak(float[] s, int from)
        {
            double p = 0;
            for (int i = from; i < s.Length; i++) p = Math.Max(p, Math.Abs(s[i]));
            return p;
        }

        [Fact]
        public void SixDbGainDoublesAmplitude()
        {
            var engine = new MonitorEngine();
            engine.SetGainDb(6.0);
            var input = Tone(440, 0.25, Rate / 10);
            var output = Run(engine, input);
            // 6 dB is a factor of 10^(6/20) = 10^0.3, about 1.995. Every sample is checked to four
            // decimal places.
            for (int i = 0; i < input.Length; i++) Assert.Equal(input[i] * Math.Pow(10, 0.3), output[i], 4);
            // 0.25 times 1.995 is about 0.499, which PeakOut must report.
            Assert.InRange(engine.PeakOut, 0.49f, 0.51f);
        }

        [Fact]
        public void GateSilencesInputBelowThresholdOnlyWhenOn()
        {
            var quiet = Tone(440, 0.001, Rate); // -60 dB
            var dsp = new DspSettings();
            dsp.GateEnabled = true;
            dsp.GateThresholdDb = -40.0;
            var gated = new MonitorEngine();
            gated.ApplyDsp(dsp);
            // A -60 dB tone under a -40 dB threshold must be exactly zero after three quarters of
            // a second (36000 samples). That leaves the gate time to close.
            Assert.Equal(0.0, Peak(Run(gated, quiet), Rate * 3 / 4));
            // A loud signal opens it again.
            Assert.InRange(Peak(Run(gated, Tone(440, 0.1, Rate / 10)), Rate / 20), 0.09, 0.11);

            // With the gate off, the same quiet tone must pass bit for bit.
            dsp.GateEnabled = false;
            var open = new MonitorEngine();
            open.ApplyDsp(dsp);
            Assert.Equal(quiet, Run(open, quiet));
        }

        [Fact]
        public void EqOffPassesSamplesThrough()
        {
            var dsp = new DspSettings();
            dsp.EqEnabled = false;
            dsp.LowGainDb = 12;
            dsp.MidGainDb = -12;
            dsp.HighGainDb = 12;
            var engine = new MonitorEngine();
            engine.ApplyDsp(dsp);
            // A fixed seed keeps the noise the same on every run, with samples between -0.5 and
            // 0.5.
            var random = new Random(7);
            var input = new float[4800];
            for (int i = 0; i < input.Length; i++) input[i] = (float)(random.NextDouble() - 0.5);
            // The EQ gains are set but disabled, so the output must equal the input exactly.
            Assert.Equal(input, Run(engine, input));
        }

        [Fact]
        public void LowShelfBoostRaisesLowToneAndLeavesHighTone()
        {
            var dsp = new DspSettings();
            dsp.EqEnabled = true;
            dsp.LowGainDb = 12;
            var low = Tone(100, 0.05, Rate);
            var high = Tone(5000, 0.05, Rate);
            // Each tone gets a fresh engine so filter state from one cannot leak into the other.
            var lowOut = Run(MakeEngine(dsp), low);
            var highOut = Run(MakeEngine(dsp), high);
            // Measured after the filters settle.
            Assert.True(Rms(lowOut, Rate / 2) > 2.0 * Rms(low, Rate / 2), "100 Hz should gain more than 6 dB");
            // The 5 kHz tone must stay within about ±1 dB, an RMS ratio of 0.89 to 1.12.
            Assert.InRange(Rms(highOut, Rate / 2) / Rms(high, Rate / 2), 0.89, 1.12);
        }

        private static MonitorEngine MakeEngine(DspSettings dsp)
        {
            var engine = new MonitorEngine();
            engine.ApplyDsp(dsp);
            return engine;
        }
    }
}
