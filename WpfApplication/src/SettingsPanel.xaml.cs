using System.Security.Cryptography;
using System.Windows.Controls;
using Utilities;
using Azure;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for SettingsPanel.xaml
	/// </summary>
	public partial class SettingsPanel : UserControl
	{
		/// <summary>
		/// All content comes from the child controls declared in XAML; nothing is wired here.
		/// </summary>
		public SettingsPanel()
		{
			InitializeComponent();
		}
	}
}
