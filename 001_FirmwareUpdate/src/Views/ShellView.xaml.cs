using System.Windows;

namespace FirmwareUpdate.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            // Caliburn.Micro binds the XAML's Details control by name; keep names matched.
            InitializeComponent();
        }
    }
}
