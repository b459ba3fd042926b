/*
 * Starts the application with ShellViewModel as the root view. It registers DialogService as a
 * single instance, so every request for IDialogService gets that same DialogService.
 */
using Autofac;
using Caliburn.Micro;
using FirmwareUpdate.Utils;
using FirmwareUpdate.ViewModels;
using MvvmDialogs;
using System.Windows;

namespace FirmwareUpdate
{
        // ReSharper disable once ClassNeverInstantiated.Global
        public class AppBootstrapper : AutofacBootstrapper
        {
                protected override void OnStartup(object sender, StartupEventArgs e)
                {
                        DisplayRootViewFor<ShellViewModel>();
                }

                protected override void ConfigureContainer(ContainerBuilder builder)
                {
                        builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
                }
        }
}
