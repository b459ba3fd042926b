using System;
using System.Windows;
using Autofac;
using Caliburn.Micro;
using MvvmDialogs;
using SensorTester.Utils;
using SensorTester.ViewModels;

namespace SensorTester
{
    /// <summary>
    /// Builds the Autofac container, with every view model subscribed to the one event
    /// aggregator by the EventAggregationAutoSubscriptionModule, and opens ShellViewModel.
    /// </summary>
    public class AppBootstrapper : BootstrapperBase
    {
        private IContainer container;

        public AppBootstrapper()
        {
            Initialize();
        }

        /// <summary>
        /// The program's command line. Element 1, when given, is a head list file.
        /// </summary>
        public static string[] GetCommandLineParams()
        {
            return Environment.GetCommandLineArgs();
        }

        protected override void Configure()
        {
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyTypes(GetType().Assembly).Where(t => t.Name.EndsWith("ViewModel")).AsSelf().SingleInstance();
            builder.RegisterAssemblyTypes(GetType().Assembly).Where(t => t.Name.EndsWith("View")).AsSelf().InstancePerDependency();
            builder.RegisterType<WindowManager>().As<IWindowManager>().SingleInstance();
            builder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterModule<EventAggregationAutoSubscriptionModule>();
            container = builder.Build();
        }

        protected override object GetInstance(Type service, string key)
        {
            return container.Resolve(service);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            DisplayRootViewFor<ShellViewModel>();
        }
    }
}
