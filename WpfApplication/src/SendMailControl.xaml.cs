/*
 * A user control for the send-mail panel whose bindings read the workspace's shared SendMail
 * object. Its close button hides the panel by setting the workspace's IsShowSendMail flag to
 * false.
 */
using Azure;
using ImagingSystem.ImageController;
using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for SendMailControl.xaml
	/// </summary>
	public partial class SendMailControl : UserControl
	{
		public SendMailControl()
		{
			InitializeComponent();
			this.DataContext = Workspace.This.SendMail;
		}

		private void _CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Workspace.This.IsShowSendMail = false;
		}
	}
}
