/*
 * Wraps the Windows multimedia (winmm) MIDI functions so callers can list MIDI input and output
 * devices, open one of each by index, receive incoming messages through a callback and send short
 * messages out. Each instance holds one input handle and one output handle. Input follows the
 * order: set MidiInProc, then OpenIn, StartIn, and later StopIn and CloseIn. Incoming messages
 * arrive packed in a 32-bit value. getTypeFromMidi extracts the message type from that value,
 * getType turns the type into readable text, and makeMsg builds a packed value for SendOut.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace WpfMIDIProcessor.midi
{
    /// <summary>
    /// Static members hold the native imports and lookup tables; instance members hold the
    /// per-device handles and the input callback.
    /// </summary>
    class MIDIAPI
    {
        #region struct
        /// <summary>
        /// Field order, sizes and the Unicode charset must match the native wide-character
        /// capabilities struct, because winmm fills it byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIINCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            /// <summary>
            /// The device name comes back as a fixed buffer of MAXPNAMELEN (32) wide characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN)]
            public string szPname;
            public uint dwSupport;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIOUTCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN)]
            public string szPname;
            public ushort wTechnology;
            public ushort wVoices;
            public ushort wNotes;
            public ushort wChannelMask;
            public uint dwSupport;
        };
        #endregion

        #region delegation
        /// <summary>
        /// OpenIn hands this delegate to winmm. The field keeps it referenced for as long as this
        /// MIDIAPI instance is alive.
        /// </summary>
        private MidiInProcDelegate _MidiInProc;
        internal MidiInProcDelegate MidiInProc
        {
            get { return _MidiInProc; }
            set { _MidiInProc = value; }
        }

        /// <summary>
        /// These are the wMsg values winmm passes to the input callback. MM_MIM_DATA marks a short
        /// message whose packed bytes are in dwParam1.
        /// </summary>
        public enum WIMMessages
        {
            MM_MIM_OPEN = 0x3C1,
            MM_MIM_CLOSE = 0x3C2,
            MM_MIM_DATA = 0x3C3
        }

        /// <summary>
        /// For a data message, dwParam1 holds the status byte in its low byte and the two data
        /// bytes above it.
        /// </summary>
        public delegate void MidiInProcDelegate(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, int dwParam1, int dwParam2);
        #endregion

        #region static
        const int MAXPNAMELEN = 32;
        /// <summary>
        /// winmm reports success as 0. Every Open/Close/Start/Stop wrapper below compares its
        /// result with this value.
        /// </summary>
        internal const int MMSYSERR_NOERROR = (0);
        /// <summary>
        /// This flag tells midiInOpen that the callback argument is a function to call for each
        /// input event.
        /// </summary>
        internal const int CALLBACK_FUNCTION = 0x00030000;
        /// <summary>
        /// Exposed as an int so a callback can compare its wMsg argument directly.
        /// </summary>
        internal const int MIM_DATA = (int)WIMMessages.MM_MIM_DATA;

        [DllImport("winmm.dll")]
        private static extern uint midiOutOpen(
                out IntPtr lphMidiOut,
                int uDeviceID,
                IntPtr dwCallback,
                IntPtr dwInstance,
                uint dwFlags
                );


        [DllImport("winmm.dll")]
        private static extern uint midiOutShortMsg(
                IntPtr hMidiOut,
                int dwMsg
                );



        [DllImport("winmm.dll")]
        private static extern uint midiOutClose(
                IntPtr hMidiOut
                );


         [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint midiOutGetNumDevs();
        
        /// <summary>
        /// Maps controller numbers (the first data byte of a 0xB0 message) to names. It is filled
        /// once, when the class is first used.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, string> MIDICtrlTypes = fillTables();

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint midiInGetDevCaps(IntPtr uDeviceID, out MIDIINCAPS caps, int cbMidiInCaps);

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint midiOutGetDevCaps(IntPtr uDeviceID, out MIDIOUTCAPS caps, int cbMidiOutCaps);

        [DllImport("winmm.dll")]
        private static extern int midiInGetNumDevs();

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern int midiInReset(IntPtr hMidiIn);

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern int midiOutReset(IntPtr hMidiOut);



        [DllImport("winmm.dll")]
        private static extern int midiInClose(IntPtr hMidiIn);

        /// <summary>
        /// The delegate parameter is marshaled to a native function pointer, which winmm calls on
        /// its own thread while input is running.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int midiInOpen(
                out IntPtr lphMidiIn,
                int uDeviceID,
                MidiInProcDelegate dwCallback,
                IntPtr dwCallbackInstance,
                int dwFlags
                );

        [DllImport("winmm.dll")]
        private static extern int midiInStart(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        private static extern int midiInStop(IntPtr hMidiIn);

        /// <summary>
        /// Only the controller numbers listed here get names. getType formats every other number as
        /// "Control NNN".
        /// </summary>
        private static Dictionary<int, string> fillTables()
        {
            Dictionary<int, string> returnMe = new Dictionary<int, string>();

            returnMe.Add(1, "Modulation Wheel");
            returnMe.Add(2, "Breath Controller");
            returnMe.Add(4, "Foot Controller");
            returnMe.Add(5, "Portamento Time");
            returnMe.Add(7, "Main Volume");
            returnMe.Add(8, "Balance");
            returnMe.Add(10, "Pan");
            returnMe.Add(11, "Expression");
            returnMe.Add(12, "Effect 1");
            returnMe.Add(13, "Effect 2");

            returnMe.Add(64, "Damper On/Off");
            returnMe.Add(65, "Portamento On/Off");
            returnMe.Add(66, "Sostenuto On/Off");
            returnMe.Add(67, "Soft On/Off");
            returnMe.Add(68, "Legato On/Off");
            returnMe.Add(69, "Hold On/Off");

            returnMe.Add(70, "Sound Variation");
            returnMe.Add(71, "Resonnance");
            returnMe.Add(72, "Release Time");
            returnMe.Add(73, "Attack Time ");
            returnMe.Add(74, "LPF Cutoff ");
            returnMe.Add(84, "Portamento");
            returnMe.Add(91, "Reverb");
            returnMe.Add(92, "Tremolo");
            returnMe.Add(93, "Chorus");
            returnMe.Add(94, "Detune");
            returnMe.Add(95, "Phaser ");

            returnMe.Add(120, "All Sound Off");
            returnMe.Add(121, "Reset All");
            returnMe.Add(122, "Local Control On/Off");
            returnMe.Add(123, "All Notes Off");
            returnMe.Add(124, "Omni Mode Off");
            returnMe.Add(125, "Omni Mode On");
            returnMe.Add(126, "Mono Mode On");
            returnMe.Add(127, "Poly Mode On");

            return returnMe;
        }
        #endregion

        private IntPtr handleMIDIIn;
        private IntPtr handleMIDIOut;

        /// <summary>
        /// handleMIDIOut needs no assignment here because an IntPtr field already defaults to zero.
        /// </summary>
        public MIDIAPI()
        {
            handleMIDIIn = IntPtr.Zero;
        }

        /// <summary>
        /// The array is sized from the device count, and each entry is indexed by device id, which
        /// is the id OpenIn expects.
        /// </summary>
        public static string[] getMidiInDevices()
        {
            string[] returnMe = new string[midiInGetNumDevs()];
            for (int x = 0; x < midiInGetNumDevs(); x++)
            {
                MIDIAPI.MIDIINCAPS mic=new MIDIAPI.MIDIINCAPS();

                // Passing the marshaled struct size tells winmm how many bytes it may write.
                midiInGetDevCaps((IntPtr)x, out mic, Marshal.SizeOf(mic));
                // For example, device 3 named "Keys" becomes "03 Keys".
                returnMe[x] = string.Format("{0:D2} {1}", x, mic.szPname);
            }
            return returnMe;
        }

        public static string[] getMidiOutDevices()
        {
            string[] returnMe = new string[midiOutGetNumDevs()];
            for (int x = 0; x < midiOutGetNumDevs(); x++)
            {
                MIDIAPI.MIDIOUTCAPS moc = new MIDIAPI.MIDIOUTCAPS();

                midiOutGetDevCaps((IntPtr)x, out moc, Marshal.SizeOf(moc));
                returnMe[x] = string.Format("{0:D2} {1}", x, moc.szPname);
            }
            return returnMe;
        }

        /// <summary>
        /// Returns true only when the close call succeeds. The return value of the reset call is
        /// not checked.
        /// </summary>
        public bool CloseIn()
        {
            int retVal;
            // Resetting first stops input and returns any pending buffers, so the close is not
            // refused while input is active.
            midiInReset(handleMIDIIn);
            retVal = MIDIAPI.midiInClose(handleMIDIIn);
            // The handle is cleared even if the close failed, so later calls on this instance no
            // longer use the old device.
            handleMIDIIn = IntPtr.Zero;
            return (retVal == MMSYSERR_NOERROR);
        }
        public bool CloseOut()
        {
            uint retVal;
            midiOutReset(handleMIDIOut);
            retVal = MIDIAPI.midiOutClose(handleMIDIOut);
            handleMIDIOut = IntPtr.Zero;
            return (retVal == MMSYSERR_NOERROR);
        }

        /// <summary>
        /// MidiInProc must be assigned before this call, because its current value is what winmm
        /// stores as the callback. Input only begins flowing after StartIn.
        /// </summary>
        public bool OpenIn(int id)
        {
            return (midiInOpen(out handleMIDIIn, id, _MidiInProc, IntPtr.Zero, CALLBACK_FUNCTION) == MMSYSERR_NOERROR);
        }

        public bool OpenOut(int id)
        {
            // Output is opened with no callback and no flags, so sending is fire-and-forget.
            return (MIDIAPI.midiOutOpen(out handleMIDIOut, id, IntPtr.Zero, IntPtr.Zero, 0) == MMSYSERR_NOERROR);
        }

        public void SendOut(int dwMsg)
        {
            // Messages sent before OpenOut, or after CloseOut, are silently dropped.
            if (handleMIDIOut != IntPtr.Zero)
            {
                MIDIAPI.midiOutShortMsg(handleMIDIOut, dwMsg);
            }
        }

        public bool StartIn()
        {
            return (MIDIAPI.midiInStart(handleMIDIIn) == MMSYSERR_NOERROR);
        }

        public bool StopIn()
        {
            return (MIDIAPI.midiInStop(handleMIDIIn) == MMSYSERR_NOERROR);
        }

        /// <summary>
        /// Expects type as returned by getTypeFromMidi: a status nibble with the channel removed,
        /// or a full system status byte. For 0xB0, value is the controller number.
        /// </summary>
        public static string getType(int type, int value)
        {
            switch (type)
            {
                case 0xB0: // CC
                    // For example, controller 7 gives "Main Volume", while controller 16 is not in
                    // the table and gives "Control 016".
                    if (!MIDICtrlTypes.ContainsKey(value))
                        return string.Format("Control {0:D3}", value);
                    else
                        return MIDICtrlTypes[value];
                case 0x80: // noteoff
                    return string.Format("Note Off");
                case 0x90: // noteon
                    return string.Format("Note On");
                case 0xA0: // keypressure
                    return string.Format("Polyphonic Aftertouch");
                case 0xC0: // prog change
                    return string.Format("Program Change");
                case 0xD0: // channel pressure
                    return string.Format("Channel Aftertouch");
                case 0xE0: // pitchwheel
                    return string.Format("Pitch Wheel");
                case 0xF0: // sysEx
                    return string.Format("System Exclusive");
                case 0xF1: // MTC
                    return string.Format("MIDI Time Code");
                case 0xF2: // song location
                    return string.Format("Song Position Pointer ");
                case 0xF3: // song number
                    return string.Format("Song Select");
                case 0xF6: // TUne request
                    return string.Format("Tune request");
                case 0xF7: // EOSX
                    return string.Format("End of SysEx");
                case 0xF8: //Midi clock
                    return string.Format("Timing clock");
                case 0xFA: //Start
                    return string.Format("Start");
                case 0xFB: //Continue
                    return string.Format("Continue");
                case 0xFC: //Stop
                    return string.Format("Stop");
                case 0xFE: //ActiveSensing
                    return string.Format("Active Sensing");
                case 0xFF: //Reset
                    return string.Format("System Reset ");
                default:
                    return string.Format("0x{0:X2}", value);
            }
        }

        /// <summary>
        /// midiOutShortMsg reads the status byte from the low byte of the packed value, the first
        /// data byte from the next byte, and the second data byte from the byte above that. So v3
        /// is the status, v2 the first data byte and v1 the second. Channel is 1-based and is added
        /// to the status.
        /// </summary>
        public int makeMsg(int v1, int v2, int v3, int channel)
        {
            // For example, v1=0x40, v2=0x3C, v3=0x90 and channel=1 give 0x403C90. With channel=10,
            // the low byte becomes 0x99.
            return ((v1 << 16) | (v2 << 8) | (v3 + (channel - 1)));
        }

        /// <summary>
        /// Takes the dwParam1 of an incoming data message and returns the message type that getType
        /// expects.
        /// </summary>
        public static int getTypeFromMidi(int dwParam1)
        {
            // The low byte of the packed message is the status byte.
            int status = dwParam1 & 0xFF;
            // System messages (0xF0 and above) carry no channel, so they are returned whole.
            // Channel messages lose their channel nibble, so 0x93 becomes 0x90.
            if (status >= 0xF0)
                return status;
            else
                return status & 0xF0;

        }
    }
}
