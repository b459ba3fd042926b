// Stand-in for Caliburn.Micro 3 (not served): the bootstrapper and the window manager that
// starts the program's root view model in its window.
using System;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        /// <summary>
        /// Captures the UI dispatcher, lets the container be built, hands its lookup to IoC and
        /// calls OnStartup when the application starts.
        /// </summary>
        public void Initialize()
        {
            EventAggregator.UIDispatcher = Dispatcher.CurrentDispatcher;
            Configure();
            IoC.GetInstance = GetInstance;
            Application.Current.Startup += OnStartup;
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected void DisplayRootViewFor<TViewModel>()
        {
            IoC.Get<IWindowManager>().ShowWindow(IoC.GetInstance(typeof(TViewModel), null));
        }
    }

    public interface IWindowManager
    {
        void ShowWindow(object rootModel);
    }

    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel)
        {
            // WPF makes the first window it creates the main window.
            ((Window)ViewLocator.LocateForModel(rootModel)).Show();
        }
    }
}
