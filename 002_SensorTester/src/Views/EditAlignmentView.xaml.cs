using System.Windows.Controls;

namespace SensorTester.Views
{
    public partial class EditAlignmentView : UserControl
    {
        public EditAlignmentView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
        }
    }
}
