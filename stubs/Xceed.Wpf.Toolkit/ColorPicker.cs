// Stand-in for the WPF toolkit's ColorPicker (xmlns http://schemas.xceed.com/wpf/xaml/toolkit): a
// drop-down list of the named colours; choosing one sets SelectedColor.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((ColorPicker)d).SelectedValue = e.NewValue));

        public ColorPicker()
        {
            ItemsSource = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Select(p => new { Name = p.Name, Color = (Color?)(Color)p.GetValue(null, null) })
                .ToList();
            SelectedValuePath = "Color";
            FrameworkElementFactory swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(WidthProperty, 16.0);
            swatch.SetValue(HeightProperty, 12.0);
            swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Color")
            {
                Converter = new ColorToBrush()
            });
            ItemTemplate = new DataTemplate { VisualTree = swatch };
            SelectionChanged += (s, e) => SelectedColor = (Color?)SelectedValue;
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private class ColorToBrush : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return value == null ? null : new SolidColorBrush((Color)value);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return ((SolidColorBrush)value).Color;
            }
        }
    }
}
