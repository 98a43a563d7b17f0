using System.Windows.Controls;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for ImageCapture.xaml
	/// </summary>
	public partial class ImageCapture : UserControl
	{
		public ImageCapture()
		{
			InitializeComponent();
		}
	}
}
