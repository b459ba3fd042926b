using System.Windows.Controls;
using System.Windows.Input;
using SensorTester.ViewModels;

namespace SensorTester.Views
{
    public partial class ScanSystemView : UserControl
    {
        public ScanSystemView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }

        private void AddableScannerKeyDown(object sender, KeyEventArgs e)
        {
            ((ScanSystemViewModel)DataContext).AddableScannerKeyDown(e);
        }
    }
}
