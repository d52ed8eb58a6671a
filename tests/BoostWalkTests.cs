/*
 * Tests of the mic-boost search through a capture device's topology (DeviceService.SearchDownstream),
 * run on small managed parts that stand for the adapter's connector and subunits, so no COM object
 * is touched and the test runs under Mono.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AudioLab.Audio;
using Xunit;

namespace AudioLab.Tests
{
    public class BoostWalkTests
    {
        /// <summary>
        /// Stands for a boost control's volume level: one channel, a range of 0 to 30 dB in steps
        /// of 10 and a current level of 10. SetLevel ignores its input, so these tests only check
        /// which object the search returns.
        /// </summary>
        private sealed class Level : IAudioVolumeLevel
        {
            public void GetChannelCount(out int channels) { channels = 1; }
            public void GetLevelRange(int channel, out float min, out float max, out float step) { min = 0; max = 30; step = 10; }
            public void GetLevel(int channel, out float db) { db = 10; }
            public void SetLevel(int channel, float db, IntPtr context) { }
        }

        /// <summary>
        /// Wraps a plain list so a part's links can be read by count and index, as the topology
        /// interface expects. GetPart indexes the list directly, so an index out of range throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private sealed class Parts : IPartsList
        {
            public List<IPart> Items = new List<IPart>();
            public void GetCount(out int count) { count = Items.Count; }
            public void GetPart(int index, out IPart part) { part = Items[index]; }
        }

        /// <summary>
        /// Like Windows, a part with no link in a direction throws E_NOTFOUND, and Activate on a part
        /// without the interface throws what the runtime makes of E_NOINTERFACE.
        /// </summary>
        private sealed class Part : IPart
        {
            /// <summary>
            /// Also serves as the global id below, so each part in a chain needs a distinct name.
            /// </summary>
            public string Name;
            /// <summary>
            /// When null, the part is a plain node and Activate throws. When set, it is the object
            /// Activate hands back.
            /// </summary>
            public IAudioVolumeLevel VolumeLevel;
            public Parts Incoming, Outgoing;

            public void GetName(out string name) { name = Name; }
            public void GetLocalId(out int id) { id = 0; }
            public void GetGlobalId(out string globalId) { globalId = Name; }
            public void GetPartType(out int partType) { partType = 0; }
            public void GetSubType(out Guid subType) { subType = Guid.Empty; }
            public void GetControlInterfaceCount(out int count) { count = 0; }
            public void GetControlInterface(int index, out IntPtr control) { control = IntPtr.Zero; }
            public void EnumPartsIncoming(out IPartsList parts) { parts = Linked(Incoming); }
            public void EnumPartsOutgoing(out IPartsList parts) { parts = Linked(Outgoing); }
            public void GetTopologyObject(out IDeviceTopology topology) { topology = null; }

            public void Activate(int clsContext, ref Guid iid, out object instance)
            {
                if (VolumeLevel == null) throw new InvalidCastException();
                instance = VolumeLevel;
            }

            /// <summary>
            /// A null list means no link in that direction. It becomes the same not-found error a
            /// real part gives, rather than an empty list.
            /// </summary>
            private static IPartsList Linked(Parts parts)
            {
                if (parts == null) throw new COMException("no link", Wasapi.ENotFound);
                return parts;
            }
        }

        /// <summary>
        /// Replaces both lists instead of appending, so each part gets one neighbour per direction.
        /// Returning the downstream part lets calls nest into a chain.
        /// </summary>
        private static Part Link(Part from, Part to)
        {
            from.Outgoing = new Parts();
            from.Outgoing.Items.Add(to);
            to.Incoming = new Parts();
            to.Incoming.Items.Add(from);
            return to;
        }

        [Fact]
        public void WalkGoesDownstreamFromTheJackPastABoostSwitchToTheBoostLevel()
        {
            var jack = new Part { Name = "Mic In" };
            var level = new Level();
            // Builds Mic In → Boost → Microphone Boost → ADC. The "Boost" part has no volume
            // level, so its Activate throws and the search has to go past it to the next part.
            Part adc = Link(Link(Link(jack, new Part { Name = "Boost" }),
                new Part { Name = "Microphone Boost", VolumeLevel = level }), new Part { Name = "ADC" });

            // From the jack, the search must return the Microphone Boost part's own level object,
            // as Assert.Same checks identity. From the ADC, which has no outgoing list, nothing
            // lies downstream, so the result is null.
            Assert.Same(level, DeviceService.SearchDownstream(jack, new HashSet<string>(), 0));
            Assert.Null(DeviceService.SearchDownstream(adc, new HashSet<string>(), 0));
        }
    }
}
