/*
 * Forwards the device list's multi-selection from the main window to its ShellViewModel, so the
 * view model sees the chosen devices.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FirmwareUpdate.ViewModels;
using JoeScan.Tooling.Models;

namespace FirmwareUpdate.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }

        private void SelectDevices(object sender, SelectionChangedEventArgs e)
        {
            // Every selected item must be a JSDeviceInfo for the cast to succeed; an empty
            // selection is passed on as null, not as an empty list.
            var selected = ((ListView)sender).SelectedItems.Cast<JSDeviceInfo>().ToList();
            ((ShellViewModel)DataContext).SelectedResponse = selected.Count == 0 ? null : selected;
        }
    }
}
