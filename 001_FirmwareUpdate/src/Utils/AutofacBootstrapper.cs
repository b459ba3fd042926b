using System;
using Autofac;
using Caliburn.Micro;

namespace FirmwareUpdate.Utils
{
        /// <summary>
        /// Builds the Autofac container: every view model and view of this assembly, one window
        /// manager, one event aggregator and the module that subscribes handlers to it. Derived
        /// bootstrappers add their own registrations in ConfigureContainer.
        /// </summary>
        public class AutofacBootstrapper : BootstrapperBase
        {
                private IContainer container;

                public AutofacBootstrapper()
                {
                        Initialize();
                }

                protected override void Configure()
                {
                        var builder = new ContainerBuilder();
                        var assembly = GetType().Assembly;
                        builder.RegisterAssemblyTypes(assembly).Where(t => t.Name.EndsWith("ViewModel")).AsSelf().SingleInstance();
                        builder.RegisterAssemblyTypes(assembly).Where(t => t.Name.EndsWith("View")).AsSelf().InstancePerDependency();
                        builder.RegisterType<WindowManager>().As<IWindowManager>().SingleInstance();
                        builder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();
                        builder.RegisterModule<EventAggregationAutoSubscriptionModule>();
                        ConfigureContainer(builder);
                        container = builder.Build();
                }

                protected virtual void ConfigureContainer(ContainerBuilder builder)
                {
                }

                protected override object GetInstance(Type service, string key)
                {
                        return container.Resolve(service);
                }
        }
}
