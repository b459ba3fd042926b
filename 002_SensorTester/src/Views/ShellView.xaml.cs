using System;
using System.Windows;
using System.Windows.Controls;
using SensorTester.ViewModels;

namespace SensorTester.Views
{
    public partial class ShellView : Window
    {
        private static ShellView current;

        public ShellView()
        {
            // Caliburn.Micro binds the named controls to the view model's members by name.
            InitializeComponent();
            current = this;
        }

        /// <summary>
        /// NLog's log panel target (NLog.config) calls this, from any thread.
        /// </summary>
        public static void AppendLog(string line)
        {
            current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                current.Log.AppendText(line + Environment.NewLine);
                current.Log.ScrollToEnd();
            }));
        }

        private void SetLevel(object sender, SelectionChangedEventArgs e)
        {
            ((ShellViewModel)DataContext)?.SetLevel((string)((ComboBoxItem)((ComboBox)sender).SelectedItem).Content);
        }
    }
}
