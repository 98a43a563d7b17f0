using Azure;
using ImagingSystem.ImageController;
using System.Windows;
using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for SendMailSettingsControl.xaml
	/// </summary>
	public partial class SendMailSettingsControl : UserControl
	{

		public SendMailSettingsControl()
		{
			InitializeComponent();
			// Each instance gets its own new view model, unlike the send control, which shares
			// one.
			this.DataContext = new SendMailSettingsViewModel();
		}

		// When the text box over the password box gets focus, hide
        // that text box and give focus to the password box
		private void _AuthenticationPwdTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			// The placeholder sits over the password box in the same grid cell; hiding it uncovers
			// the box before focus moves there.
			_AuthenticationPwdTextBox.Visibility = Visibility.Hidden;
			_AuthenticationPwdBox.Focus();
		}
	}
}
