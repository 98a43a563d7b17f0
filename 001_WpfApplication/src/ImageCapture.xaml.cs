using System.Windows.Controls;

namespace WpfApplication
{
    /// <summary>
    /// The live viewer: camera frames while Workspace.IsLiveMode is on, an optional grid over
    /// them, and the capture of one frame.
    /// </summary>
    public partial class ImageCapture : UserControl
    {
        public ImageCapture()
        {
            InitializeComponent();
        }
    }
}
