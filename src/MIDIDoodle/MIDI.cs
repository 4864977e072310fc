/*
 * Holds a position with X and Y, two controller numbers (Xcc, Ycc) and a channel, and turns the
 * position into 0–127 values: Radius from the distance to the origin, Angle from its direction,
 * and Degree as the same direction in whole degrees.
 */
using System;

namespace WpfMIDIProcessor.midi
{
    class MIDIPoint
    {
        private int _Xcc;

        public int Xcc
        {
            get { return _Xcc; }
            set { _Xcc = value; }
        }

        private int _Ycc;

        public int Ycc
        {
            get { return _Ycc; }
            set { _Ycc = value; }
        }

        private double x;

        public double X
        {
            get { return x; }
            set { x = value; }
        }
        private double y;

        public double Y
        {
            get { return y; }
            set { y = value; }
        }

        private int channel = 1;

        public int Channel
        {
            get { return channel; }
            set { channel = value; }
        }

        private int toMidi(double v)
        {
            return (int)Math.Min(127, v * 127);
        }

        public int Radius
        {
            get { return toMidi( Math.Min( Math.Sqrt(X * X + Y * Y), 1 )); }
        }

        private double ToAngle()
        {
            // Adding π to Atan2(Y, -X) puts the result in 0..2π: X=1, Y=0 gives 2π (Angle 127,
            // Degree 360), and X=-1, Y=0 gives π (Angle 63, Degree 180).
            return Math.Atan2(Y, -X) + Math.PI;
        }

        public int Angle
        {
            get { return toMidi(ToAngle() / (2 * Math.PI)); }
        }

        public int Degree
        {
            get { return (int) ( ToAngle() / (2 * Math.PI) * 360); }
        }

    }
}
