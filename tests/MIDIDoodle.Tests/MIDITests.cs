using WpfMIDIProcessor.midi;
using Xunit;

namespace WpfMIDIProcessor.Tests
{
    public class MIDITests
    {
        // Dragging the dot sends Radius on X CC and Angle on Y CC; Send X / Send Y send 127.
        [Fact]
        public void OrbitalOutputMapsDotToControlChanges()
        {
            MIDIPoint centre = new MIDIPoint();
            Assert.Equal(0, centre.Radius);

            MIDIPoint left = new MIDIPoint { X = -1, Y = 0 };
            Assert.Equal(127, left.Radius);
            Assert.Equal(63, left.Angle);
            Assert.Equal(180, left.Degree);

            MIDIPoint top = new MIDIPoint { X = 0, Y = -1 };
            // Negative Y points up, giving 90 degrees; 90/360 of 127 truncates to 31.
            Assert.Equal(31, top.Angle);
            Assert.Equal(90, top.Degree);

            MIDIPoint halfway = new MIDIPoint { X = 0.5, Y = 0 };
            Assert.Equal(63, halfway.Radius);

            MIDIPoint corner = new MIDIPoint { X = 1, Y = 1 };
            // Radius is capped at 127 outside the unit circle.
            Assert.Equal(127, corner.Radius);

            // Channel 3 yields status 0xB2, so channels count from 1. Status fills the low byte,
            // controller 74 (0x4A) the next, value 127 the top.
            Assert.Equal(0x7F4AB2, new MIDIAPI().makeMsg(127, 74, 0xB0, 3));
        }

        // The monitor names each incoming message; the X CC / Y CC labels name the controller.
        [Fact]
        public void MonitorNamesIncomingMessages()
        {
            // Channel messages lose their channel nibble; system messages such as 0xF8 and 0xF2
            // come back whole.
            Assert.Equal(0x90, MIDIAPI.getTypeFromMidi(0x00643C93));
            Assert.Equal(0xF8, MIDIAPI.getTypeFromMidi(0xF8));
            Assert.Equal(0xF2, MIDIAPI.getTypeFromMidi(0x002010F2));

            Assert.Equal("Note On", MIDIAPI.getType(0x90, 0x3C));
            Assert.Equal("Pitch Wheel", MIDIAPI.getType(0xE0, 0));
            Assert.Equal("Song Position Pointer", MIDIAPI.getType(0xF2, 0x10).Trim());
            Assert.Equal("Main Volume", MIDIAPI.getType(0xB0, 7));
            Assert.Equal("Control 003", MIDIAPI.getType(0xB0, 3));
        }
    }
}
