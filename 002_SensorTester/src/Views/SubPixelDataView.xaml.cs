using System.Windows.Controls;

namespace SensorTester.Views
{
    public partial class SubPixelDataView : UserControl
    {
        public SubPixelDataView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }
    }
}
