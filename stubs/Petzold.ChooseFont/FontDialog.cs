// Stand-in for the Petzold.ChooseFont font dialog: picks a family from the installed fonts, one of
// its typefaces (style, weight, stretch) and a size. ShowDialog returns true on OK, and Typeface and
// FaceSize then hold the choice.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Petzold.ChooseFont
{
    public class FontDialog : Window
    {
        private readonly ListBox _Families = new ListBox { Height = 240, Width = 200 };
        private readonly ListBox _Typefaces = new ListBox { Height = 240, Width = 200, DisplayMemberPath = "Name" };
        private readonly TextBox _Size = new TextBox { Width = 60, Margin = new Thickness(0, 6, 0, 6) };

        public FontDialog()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            _Families.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source).ToList();
            _Families.DisplayMemberPath = "Source";
            _Families.SelectionChanged += (s, e) => ShowTypefaces(null);

            Button ok = new Button { Content = "OK", Width = 75, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
            ok.Click += (s, e) =>
            {
                double size;
                if (_Typefaces.SelectedItem != null && double.TryParse(_Size.Text, out size) && size > 0)
                {
                    Typeface = ((FaceItem)_Typefaces.SelectedItem).Typeface;
                    FaceSize = size;
                    DialogResult = true;
                }
            };
            Button cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };

            StackPanel lists = new StackPanel { Orientation = Orientation.Horizontal };
            lists.Children.Add(_Families);
            lists.Children.Add(_Typefaces);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel root = new StackPanel { Margin = new Thickness(10) };
            root.Children.Add(lists);
            root.Children.Add(new Label { Content = "Size:" });
            root.Children.Add(_Size);
            root.Children.Add(buttons);
            Content = root;
        }

        public double FaceSize
        {
            get { double size; return double.TryParse(_Size.Text, out size) ? size : 0; }
            set { _Size.Text = value.ToString(); }
        }

        public Typeface Typeface
        {
            get { return _Typefaces.SelectedItem == null ? null : ((FaceItem)_Typefaces.SelectedItem).Typeface; }
            set
            {
                _Families.SelectedItem = _Families.Items.Cast<FontFamily>().FirstOrDefault(f => f.Source == value.FontFamily.Source);
                ShowTypefaces(value);
            }
        }

        private void ShowTypefaces(Typeface selected)
        {
            FontFamily family = _Families.SelectedItem as FontFamily;
            if (family == null)
                return;
            var faces = family.FamilyTypefaces
                .Select(t => new FaceItem(new Typeface(family, t.Style, t.Weight, t.Stretch)))
                .ToList();
            _Typefaces.ItemsSource = faces;
            _Typefaces.SelectedItem = faces.FirstOrDefault(f => selected != null && f.Typeface.Style == selected.Style &&
                                                               f.Typeface.Weight == selected.Weight && f.Typeface.Stretch == selected.Stretch)
                                      ?? faces.FirstOrDefault();
        }

        private class FaceItem
        {
            public FaceItem(Typeface typeface)
            {
                Typeface = typeface;
            }

            public Typeface Typeface { get; private set; }

            public string Name
            {
                get { return Typeface.Style + " " + Typeface.Weight + " " + Typeface.Stretch; }
            }
        }
    }
}
