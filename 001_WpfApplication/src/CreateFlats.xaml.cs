using System.Windows.Controls;

namespace WpfApplication
{
    /// <summary>
    /// Captures a master flat for a chosen light (Workspace.CreateFlatCommand).
    /// </summary>
    public partial class CreateFlats : UserControl
    {
        public CreateFlats()
        {
            InitializeComponent();
        }
    }
}
