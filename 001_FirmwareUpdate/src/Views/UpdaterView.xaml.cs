using System.Windows.Controls;

namespace FirmwareUpdate.Views
{
    /// <summary>
    /// Interaction logic for UpdaterView.xaml
    /// </summary>
    public partial class UpdaterView : UserControl
    {
        public UpdaterView()
        {
            // Caliburn.Micro binds these controls by x:Name, so renaming one unbinds it.
            InitializeComponent();
        }
    }
}
