using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for HelpViewer.xaml
	/// </summary>
	public partial class HelpViewer : UserControl
	{
		public HelpViewer()
		{
			InitializeComponent();
		}
	}
}
