using System.Windows.Controls;

namespace SensorTester.Views
{
    public partial class ScanDataSettingsView : UserControl
    {
        public ScanDataSettingsView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }
    }
}
