using System.Windows.Controls;

namespace SensorTester.Views
{
    public partial class EditConfigurationView : UserControl
    {
        public EditConfigurationView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }
    }
}
