using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for CreateFlats.xaml
	/// </summary>
	public partial class CreateFlats : UserControl
	{
		public CreateFlats()
		{
			InitializeComponent();
		}
	}
}
