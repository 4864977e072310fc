/*
 * Draws a circular pad with a crosshair and a draggable dot, and turns dot movement into a routed
 * Moved event. Plot keeps the dot's position both as -1..1 values and as canvas pixels. Dragging
 * sets the pixels and converts them to values, while code that sets values converts them to
 * pixels. Each conversion ends with Plot raising its own Moved, which this control raises again as
 * the routed event. A resize redraws everything and places the dot again from its stored values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;

namespace WpfMIDIProcessor.widgets
{
    /// <summary>
    /// Interaction logic for OrbitalView.xaml
    /// </summary>
    public partial class OrbitalView : UserControl
    {
        /// <summary>
        /// Bubble routing lets handlers on the window or other ancestors receive Moved.
        /// </summary>
        public static readonly RoutedEvent MovedEvent = EventManager.RegisterRoutedEvent("Moved", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(OrbitalView));

        public event RoutedEventHandler Moved
        {
            add { AddHandler(MovedEvent, value); }
            remove { RemoveHandler(MovedEvent, value); }
        }

        void RaiseMovedEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(OrbitalView.MovedEvent);
            RaiseEvent(newEventArgs);
        }

        private Plot plot;
        private bool drag;
       
        public OrbitalView()
        {
            InitializeComponent();
            plot = new Plot(this.canvas);
            plot.Moved += plot_Moved;
        }

        void plot_Moved()
        {
            RaiseMovedEvent();
        }

        public Plot Plot
        {
            get
            {
                return plot;
            }
        }

        private void UserControl_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            double width = e.NewSize.Width;
            double height = e.NewSize.Height;
            
            // Each resize clears the canvas and rebuilds the lines, the background circle and the
            // dot, so the dot ellipse is a new object every time.
            canvas.Children.Clear();

            Line((width / 2), 0, (width / 2), (height));
            Line(0, (height / 2), width, (height / 2));

            // Setup gradient Brush
            RadialGradientBrush myRadialGradientBrush = new RadialGradientBrush();
            myRadialGradientBrush.GradientStops = new GradientStopCollection();

            myRadialGradientBrush.GradientStops.Add(new GradientStop(
                Color.FromRgb(0x69, 0x9F, 0xC8), 0.0));
            myRadialGradientBrush.GradientStops.Add(new GradientStop(
                Color.FromRgb(0x00, 0x00, 0x00), 1.0));

            // Draw the elipse
            Ellipse myEllipse = new Ellipse();
            myEllipse.Stroke = new SolidColorBrush(Color.FromRgb(0x10,0x13,0x16));
            myEllipse.StrokeThickness = 4;
            // The background ellipse fills the whole control, so a non-square size draws an oval,
            // matching the stretched -1..1 mapping in Plot.
            myEllipse.Width = width;
            myEllipse.Height = height;
            myEllipse.Fill = myRadialGradientBrush;
            canvas.Children.Add(myEllipse);

            // Setup gradient Brush
            RadialGradientBrush myRadialGradientBrush2 = new RadialGradientBrush();
            myRadialGradientBrush2.GradientStops = new GradientStopCollection();

            myRadialGradientBrush2.GradientStops.Add(new GradientStop(
                Color.FromRgb(0xD0, 0x00, 0x00), 0.0));
            myRadialGradientBrush2.GradientStops.Add(new GradientStop(
                Color.FromRgb(0x37, 0x00, 0x00), 1.0));

            // The new dot replaces the one removed by Clear. It is sized to twice Radius so that
            // Move can centre it by subtracting Radius.
            plot.Elipse = new Ellipse();

            plot.Elipse.Width = plot.Radius * 2;
            plot.Elipse.Height = plot.Radius * 2;

            plot.Elipse.Margin = new Thickness(0, 0, 0, 0);

            plot.Elipse.Fill = myRadialGradientBrush2;

            // Draw a drop shadow for the elipse.
            plot.Elipse.Effect = new DropShadowEffect();

            canvas.Children.Add(plot.Elipse);

            // Places the dot from the stored X and Y at the new size, which also raises Moved.
            plot.UpdateScreenCoordinates();

        }

        private void Line( double x1, double y1, double x2, double y2) {
            Line myLine = new Line();
            myLine.Stroke = System.Windows.Media.Brushes.Red;
            myLine.X1 = x1;
            myLine.X2 = x2;
            myLine.Y1 = y1;
            myLine.Y2 = y2;
            myLine.StrokeThickness = 1;
            canvas.Children.Add(myLine);
        }

        private void canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(canvas);
            // The click is shifted by Radius on both axes and accepted within 2*Radius of the
            // dot's centre. With Radius 10 and the dot at (100,100), a click at (85,100) becomes
            // (95,110); both offsets are under 20, so dragging starts.
            p.X = p.X + plot.Radius;
            p.Y = p.Y + plot.Radius;

            double margin = plot.Radius*2;

            if ( Math.Abs(p.X - plot.ScreenX) < margin && Math.Abs(p.Y - plot.ScreenY) < margin ) {
                drag = true;
                // Capturing the mouse keeps move and up events coming to the canvas after the
                // pointer leaves it.
                canvas.CaptureMouse();
            }
        }

        private void canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            drag = false;
            canvas.ReleaseMouseCapture();
        }

        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (drag)
            {
                Point p = e.GetPosition(canvas);
                // Clamping to the canvas bounds keeps the dot inside, so the converted X and Y
                // stay within -1..1.
                plot.ScreenX = Math.Min(Math.Max(0, p.X), canvas.ActualWidth);
                plot.ScreenY = Math.Min(Math.Max(0, p.Y), canvas.ActualHeight);
                plot.UpdateCoordinates();
            }
        }
    }
}
