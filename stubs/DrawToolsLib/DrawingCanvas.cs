// Stand-in for DrawToolsLib's annotation canvas: dragging draws a line in LineWidth and ObjectColor;
// a double click places a text box in the text font properties.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DrawToolsLib
{
    public class DrawingCanvas : Canvas
    {
        private Line _Line;

        public DrawingCanvas()
        {
            Background = Brushes.Transparent;
            ClipToBounds = true;
            TextFontSize = 12;
            TextFontFamilyName = "Segoe UI";
            TextFontStyle = FontStyles.Normal;
            TextFontWeight = FontWeights.Normal;
            TextFontStretch = FontStretches.Normal;
            LineWidth = 1;
            ObjectColor = Colors.Red;
        }

        public double TextFontSize { get; set; }
        public string TextFontFamilyName { get; set; }
        public FontStyle TextFontStyle { get; set; }
        public FontWeight TextFontWeight { get; set; }
        public FontStretch TextFontStretch { get; set; }
        public double LineWidth { get; set; }
        public Color ObjectColor { get; set; }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            if (e.ClickCount == 2)
            {
                TextBox text = new TextBox
                {
                    FontSize = TextFontSize,
                    FontFamily = new FontFamily(TextFontFamilyName),
                    FontStyle = TextFontStyle,
                    FontWeight = TextFontWeight,
                    FontStretch = TextFontStretch,
                    Foreground = new SolidColorBrush(ObjectColor),
                    Background = Brushes.Transparent,
                    MinWidth = 40
                };
                SetLeft(text, p.X);
                SetTop(text, p.Y);
                Children.Add(text);
                text.Focus();
                return;
            }
            _Line = new Line { X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y, StrokeThickness = LineWidth, Stroke = new SolidColorBrush(ObjectColor) };
            Children.Add(_Line);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_Line != null)
            {
                Point p = e.GetPosition(this);
                _Line.X2 = p.X;
                _Line.Y2 = p.Y;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _Line = null;
            ReleaseMouseCapture();
        }
    }
}
