/*
 * Runs a MIDI pass-through window. Incoming messages arrive in MidiProc and are logged. Control
 * changes on the chosen X and Y controller numbers and channel move the dot on the orbital view;
 * every other message is forwarded to the output. OrbitalView_Moved takes the dot's position and
 * sends its radius on the X controller number and its angle on the Y number. The shared MIDIPoint
 * holds those numbers and the outgoing channel. Device, channel and controller choices are
 * restored from config.ini on load and written back on close.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using WpfMIDIProcessor.midi;
using Utils;

namespace WpfMIDIProcessor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private IniFile iniFile = new IniFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\config.ini");
        private MIDIAPI midi;
        /// <summary>
        /// Shared between MIDI handling and the UI: holds the Xcc and Ycc numbers typed in the text
        /// boxes and the channel for outgoing messages, and converts plot positions to radius and
        /// angle.
        /// </summary>
        private MIDIPoint point = new MIDIPoint();

       
        public MainWindow()
        {
            InitializeComponent();
        }
        
        private void saveConf()
        {
            // Returns early when the text boxes do not exist, so nothing is written for a window
            // whose controls were never created.
            if ( tbX == null || tbY == null )
                return;

            iniFile.IniWriteValue("Window", "AlwaysOnTop", cbOnTop.IsChecked.ToString());
            iniFile.IniWriteValue("Controllers", "Xcc", tbX.Text);
            iniFile.IniWriteValue("Controllers", "Ycc", tbY.Text);
            iniFile.IniWriteValue("Controllers", "Channel", cbChannel.SelectedItem.ToString());
            iniFile.IniWriteValue("Devices", "MIDIN", cbMidiIn.Text);
            iniFile.IniWriteValue("Devices", "MIDIOUT", cbMidiOut.Text);
        }

        private void loadConf()
        {
            // The flag was stored with bool?.ToString(), so only the exact text "True" checks the
            // box; a missing key reads as an empty string and leaves it unchecked.
            cbOnTop.IsChecked = "True".Equals( iniFile.IniReadValue("Window","AlwaysOnTop"));
            tbX.Text = iniFile.IniReadValue("Controllers", "Xcc");
            tbY.Text = iniFile.IniReadValue("Controllers", "Ycc");
            string channel = iniFile.IniReadValue("Controllers", "Channel");
            // Saved values are applied only when they match a current list item, so a device that
            // is no longer present leaves the first entry selected.
            if (cbChannel.Items.Contains(channel))
                cbChannel.SelectedItem = channel;
            string inDev = iniFile.IniReadValue("Devices", "MIDIN");
            string outDev = iniFile.IniReadValue("Devices", "MIDIOUT");
            if (cbMidiIn.Items.Contains(inDev))
                cbMidiIn.SelectedItem = inDev;
            if (cbMidiOut.Items.Contains(outDev))
                cbMidiOut.SelectedItem = outDev;
        }

        private int SelectedChannel
        {
            get
            {
                // The channel list is "Any" followed by 1 to 16, so the index equals the channel
                // number and 0 means any channel.
                return cbChannel.SelectedIndex;
            }
        }

        void MidiProc(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, int dwParam1, int dwParam2)
        {
            if (wMsg == MIDIAPI.MIM_DATA)
            {

                // When called off the window's thread, re-runs itself there through
                // Dispatcher.Invoke, which waits for it to finish, because the handler reads and
                // changes controls.
                if (!Dispatcher.CheckAccess()) {
                    Dispatcher.Invoke(new MIDIAPI.MidiInProcDelegate(MidiProc), new object[] { hMidiIn, wMsg, dwInstance, dwParam1, dwParam2 });
                    return;
                }
                if (midi == null)
                    return;

                // dwParam1 packs a short message: status in bits 0–7, first data byte in 8–15,
                // second in 16–23. For 0x00407AB3 this gives cc 122, val 64 and channel 4.
                int cc = (dwParam1 >> 8) & 0xff;
                int val = (dwParam1 >> 16) & 0xff;
                int ch = (dwParam1 & 0x0F) + 1;
                int type = MIDIAPI.getTypeFromMidi(dwParam1);

                switch (type) {
                    case 0xE0:
                        // Pitch bend joins the two data bytes into a 14-bit value centred at 8192:
                        // bytes 0 and 64 give 0, and 127 and 127 give +8191. It is logged and
                        // forwarded, and never moves the dot.
                        int pb = ((val<<7) | cc) - 8192;
                        Log(String.Format("{0:X8}   {1:D5} Ch:{2:D2} {3}", dwParam1, pb, ch, MIDIAPI.getType(type, 0)));
                        midi.SendOut(dwParam1);
                        return;

                    // Active sensing is not logged, but it still reaches the forwarding branch
                    // below.
                    case 0xFE:
                        break;

                    default:
                        Log(String.Format("{0:X8} {1:D3} {2:D3} Ch:{3:D2} {4}", dwParam1, cc, val, ch, MIDIAPI.getType(type, cc)));
                        break;
                }

                // Only control changes on Xcc or Ycc and on the selected channel (or any channel
                // when "Any" is chosen) are consumed to move the dot; they are not forwarded.
                if (type == 0xb0 && (cc == point.Xcc || cc == point.Ycc) && (SelectedChannel == 0 || ch == SelectedChannel)) {
                    // With "Any" selected, outgoing messages follow the channel of the last
                    // matching input.
                    if (SelectedChannel == 0)
                        point.Channel = ch;
                    if (cc == point.Xcc)
                    {
                        // Maps 0..127 to -1..1: 0 gives -1, 127 gives 1, and 64 gives about 0.008.
                        ov.Plot.X = (2*(val/127.0))-1;
                    }
                    else
                    {
                        // Negated because plot Y grows downward on screen, so value 127 puts the
                        // dot at the top edge and 0 at the bottom.
                        ov.Plot.Y = -((2*(val/127.0))-1);
                    }
                    ov.Plot.UpdateScreenCoordinates();
                }
                else
                {
                    midi.SendOut(dwParam1);
                }
            }

        }

        private void Log(String msg)
        {
            listBox1.Items.Insert(0, msg);
            // Newest entries go on top. Once an insert brings the list to 100, the oldest is
            // removed, so the list holds at most 99.
            if (listBox1.Items.Count == 100)
            {
                listBox1.Items.RemoveAt(listBox1.Items.Count - 1);
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if ( midi == null ) {
                btnStart.Content = "Stop";
                midi = new MIDIAPI();
                midi.MidiInProc += new MIDIAPI.MidiInProcDelegate(MidiProc);
                // If either open fails, a message is shown and Stop is called, which closes what
                // was opened and resets the button text to "Start".
                if (midi.OpenIn(cbMidiIn.SelectedIndex))
                {
                    if (!midi.StartIn() || !midi.OpenOut(cbMidiOut.SelectedIndex))
                    {
                        MessageBox.Show("Unable to open MIDI OUT " + cbMidiOut.SelectedItem);
                        Stop();
                    }
                }
                
                else
                {
                    MessageBox.Show("Unable to open MIDI IN " + cbMidiIn.SelectedItem ) ;
                    Stop();
                }
            }
            else
            {
                Stop();
            }
        }

        private void Stop()
        {
            // Does nothing when no session is open. Input is stopped before both ports are closed,
            // and clearing midi makes MidiProc drop later callbacks.
            if (midi != null)
            {
                midi.StopIn();
                midi.CloseIn();
                midi.CloseOut();
                midi = null;
                btnStart.Content = "Start";
            }
        }


        private void CollectDevices() {
            // Rebuilds both lists from the current devices and selects the first entry of each,
            // discarding any earlier selection.
            cbMidiIn.Items.Clear();
            foreach (String device in MIDIAPI.getMidiInDevices())
            {
                cbMidiIn.Items.Add(device);
            }
            cbMidiIn.SelectedIndex = 0;

            cbMidiOut.Items.Clear();
            foreach (String device in MIDIAPI.getMidiOutDevices())
            {
                cbMidiOut.Items.Add(device);
            }
            cbMidiOut.SelectedIndex = 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "MIDI Doodle v1.0";
            // Devices and channels are listed before loadConf runs, because it restores a saved
            // choice only when that item is already in its list.
            CollectDevices();

            List<String> list = new List<string>();
            list.Add("Any");
            for (int i = 1; i <= 16; i++)
                list.Add("" + i);
            cbChannel.ItemsSource = list;
            cbChannel.SelectedIndex = 0;

            loadConf();
        }

        private void tbX_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // Int32.Parse throws on empty or non-numeric text. The catch then shows "Bad
                // value", and Xcc keeps its previous number.
                point.Xcc = Int32.Parse(tbX.Text);
                lbX.Content = MIDIAPI.getType(0xB0, point.Xcc); 
            }
            catch (Exception) { lbX.Content = "Bad value"; }
        }

        private void tbY_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                point.Ycc = Int32.Parse(tbY.Text);
                lbY.Content = MIDIAPI.getType(0xB0, point.Ycc); 
            }
            catch (Exception) { lbY.Content = "Bad value"; }
        }

        private void btnX_Click(object sender, RoutedEventArgs e)
        {
            if (midi != null)
            {
                // Sends value 127 on the X controller number and the current channel, regardless
                // of where the dot is.
                int midiVal = midi.makeMsg(127, point.Xcc, 0xB0, point.Channel);
                midi.SendOut(midiVal);
            }
        }

        private void btnY_Click(object sender, RoutedEventArgs e)
        {
            if (midi != null)
            {
                int midiVal = midi.makeMsg(127, point.Ycc, 0xB0, point.Channel);
                midi.SendOut(midiVal);
            }
        }

        private void OrbitalView_Moved(object sender, RoutedEventArgs e)
        {
            if (midi != null)
            {

                point.X = ov.Plot.X;
                point.Y = ov.Plot.Y;
                // Radius goes out on Xcc and Angle on Ycc, both as control changes. A dot at
                // X=0.3, Y=0.4 gives Radius 63, and a dot right of centre (X=1, Y=0) gives Angle
                // 127.
                int radiusMidiVal = midi.makeMsg(point.Radius, point.Xcc, 0xB0, point.Channel);
                int angleMidiVal = midi.makeMsg(point.Angle, point.Ycc, 0xB0, point.Channel);
                midi.SendOut(radiusMidiVal);
                midi.SendOut(angleMidiVal);
                lbInfo.Content = String.Format("Info: Radius = {0:D3} Angle = {1:D3}°", point.Radius, point.Degree);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Settings are saved before the session is closed.
            saveConf();
            Stop();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            CollectDevices();
        }

        private void cbChannel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing "Any" keeps the previous outgoing channel until MidiProc sets it from
            // input.
            if (SelectedChannel != 0)
                point.Channel = SelectedChannel;
        }

        private void cbOnTop_Checked(object sender, RoutedEventArgs e)
        {
            // The checked and unchecked handlers both copy the box state to Topmost.
            Topmost = cbOnTop.IsChecked.Value;
        }

        private void cbOnTop_Unchecked(object sender, RoutedEventArgs e)
        {
            Topmost = cbOnTop.IsChecked.Value;
        }
    }
}
