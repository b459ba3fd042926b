using System.Windows.Controls;

namespace SensorTester.Views
{
    public partial class ScanModeView : UserControl
    {
        public ScanModeView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }
    }
}
