using System.Windows;
using System.Windows.Controls;

namespace WpfApplication
{
    /// <summary>
    /// Asks for an image's new width and height in pixels.
    /// </summary>
    internal class ResizeDialog : Window
    {
        private readonly TextBox _WidthBox;
        private readonly TextBox _HeightBox;

        public ResizeDialog(int width, int height)
        {
            Title = "Resize";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _WidthBox = new TextBox { Text = width.ToString(), Width = 80 };
            _HeightBox = new TextBox { Text = height.ToString(), Width = 80 };
            Button ok = new Button { Content = "OK", Width = 75, IsDefault = true, Margin = new Thickness(0, 8, 6, 0) };
            ok.Click += (sender, e) =>
            {
                int w, h;
                if (int.TryParse(_WidthBox.Text, out w) && int.TryParse(_HeightBox.Text, out h) && w > 0 && h > 0)
                {
                    NewWidth = w;
                    NewHeight = h;
                    DialogResult = true;
                }
            };
            Button cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true, Margin = new Thickness(0, 8, 0, 0) };

            Grid grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 3; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            AddCell(grid, new Label { Content = "Width:" }, 0, 0);
            AddCell(grid, _WidthBox, 0, 1);
            AddCell(grid, new Label { Content = "Height:" }, 1, 0);
            AddCell(grid, _HeightBox, 1, 1);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            AddCell(grid, buttons, 2, 0);
            Grid.SetColumnSpan(buttons, 2);
            Content = grid;
        }

        public int NewWidth { get; private set; }
        public int NewHeight { get; private set; }

        private static void AddCell(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
