/*
 * Keeps one dot's position in two forms: X and Y in -1..1 from the canvas centre, with Y growing
 * downward, and ScreenX and ScreenY in canvas pixels. UpdateScreenCoordinates converts values to
 * pixels and UpdateCoordinates does the reverse. Both then move the dot ellipse and raise Moved,
 * so Elipse must be assigned before either is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace WpfMIDIProcessor.widgets
{
    public class Plot
    {
        public delegate void MovedHandler();

       protected void OnMoved() {
           if ( Moved != null )
            Moved();
        }

        public event MovedHandler Moved;

        private Canvas canvas;

        public Plot(Canvas canvas)
        {
            this.canvas = canvas;
        }

        private double screenX;

        public double ScreenX
        {
            get { return screenX; }
            set { screenX = value; }
        }

        private double screenY;

        public double ScreenY
        {
            get { return screenY; }
            set { screenY = value; }
        }

        private double radius = 10;

        public double Radius
        {
            get { return radius; }
            set { radius = value; }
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

        private Ellipse elipse;

        public Ellipse Elipse
        {
            get { return elipse; }
            set { elipse = value; }
        }

        private void Move()
        {
            // Offsets by Radius so the ellipse, which is 2*Radius wide, is centred on the screen
            // point.
            Canvas.SetLeft(Elipse, ScreenX - Radius);
            Canvas.SetTop(Elipse, ScreenY - Radius);
            OnMoved();
        }

        public void UpdateScreenCoordinates()
        {
            double w = canvas.ActualWidth / 2;
            double h = canvas.ActualHeight / 2;
            // On a 200-pixel-wide canvas w is 100, so X=-1 gives 0, X=0 gives 100 and X=1 gives
            // 200.
            ScreenX = w + (w * X);
            ScreenY = h + (h * Y);
            Move();
        }

        public void UpdateCoordinates()
        {
            double w = canvas.ActualWidth / 2;
            double h = canvas.ActualHeight / 2;
            X = ((ScreenX - w ) / w);
            Y = ((ScreenY - h ) / h);
            Move();
        }
    }
}
