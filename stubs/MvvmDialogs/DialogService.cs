// Stand-in for MvvmDialogs (not served): the dialog service and its settings, shown with WPF's own
// open/save file dialogs and MessageBox.
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using MvvmDialogs.FrameworkDialogs.MessageBox;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.SaveFile;

namespace MvvmDialogs
{
    /// <summary>
    /// Shows WPF's open and save file dialogs and a MessageBox for view models, copying each
    /// settings object onto the dialog and the chosen file name back into the settings.
    /// </summary>
    public interface IDialogService
    {
        bool? ShowOpenFileDialog(INotifyPropertyChanged ownerViewModel, OpenFileDialogSettings settings);

        bool? ShowSaveFileDialog(INotifyPropertyChanged ownerViewModel, SaveFileDialogSettings settings);

        MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, MessageBoxSettings settings);

        MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None);
    }

    /// <summary>
    /// Every method ignores ownerViewModel, so dialogs open without an owner window; the real
    /// MvvmDialogs service finds the owner through the view registered for that view model.
    /// </summary>
    public class DialogService : IDialogService
    {
        public bool? ShowOpenFileDialog(INotifyPropertyChanged ownerViewModel, OpenFileDialogSettings settings)
        {
            var dialog = new OpenFileDialog
            {
                Title = settings.Title,
                InitialDirectory = settings.InitialDirectory,
                Filter = settings.Filter,
                FilterIndex = settings.FilterIndex,
                CheckFileExists = settings.CheckFileExists
            };
            var result = dialog.ShowDialog();
            settings.FileName = dialog.FileName;
            return result;
        }

        public bool? ShowSaveFileDialog(INotifyPropertyChanged ownerViewModel, SaveFileDialogSettings settings)
        {
            var dialog = new SaveFileDialog
            {
                Title = settings.Title,
                InitialDirectory = settings.InitialDirectory,
                FileName = settings.FileName,
                Filter = settings.Filter,
                FilterIndex = settings.FilterIndex,
                OverwritePrompt = settings.OverwritePrompt,
                CheckFileExists = settings.CheckFileExists
            };
            var result = dialog.ShowDialog();
            settings.FileName = dialog.FileName;
            return result;
        }

        public MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, MessageBoxSettings settings)
        {
            return ShowMessageBox(ownerViewModel, settings.MessageBoxText, settings.Caption, settings.Button, settings.Icon, settings.DefaultResult);
        }

        public MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
        }
    }
}

namespace MvvmDialogs.FrameworkDialogs.OpenFile
{
    public class OpenFileDialogSettings
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; } = 1;
        public bool CheckFileExists { get; set; } = true;
        public string FileName { get; set; } = "";
    }
}

namespace MvvmDialogs.FrameworkDialogs.SaveFile
{
    public class SaveFileDialogSettings
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; } = 1;
        public bool OverwritePrompt { get; set; } = true;
        public bool CheckFileExists { get; set; }
        public string FileName { get; set; } = "";
    }
}

namespace MvvmDialogs.FrameworkDialogs.MessageBox
{
    public class MessageBoxSettings
    {
        public string MessageBoxText { get; set; } = "";
        public string Caption { get; set; } = "";
        public MessageBoxButton Button { get; set; }
        public MessageBoxImage Icon { get; set; }
        public MessageBoxResult DefaultResult { get; set; }
    }
}
