using System.Windows;
using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for VersionInfo.xaml
	/// </summary>
	public partial class VersionInfo : UserControl
	{
		/// <summary>
		/// No DataContext is set here, so the bindings depend on one inherited from the parent.
		/// </summary>
		public VersionInfo()
		{
			InitializeComponent();
		}
	}
}
