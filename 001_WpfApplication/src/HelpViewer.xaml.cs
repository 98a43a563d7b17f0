using System.Windows.Controls;

namespace WpfApplication
{
    /// <summary>
    /// The help panel.
    /// </summary>
    public partial class HelpViewer : UserControl
    {
        public HelpViewer()
        {
            InitializeComponent();
        }
    }
}
