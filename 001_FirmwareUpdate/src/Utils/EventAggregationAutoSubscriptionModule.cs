/*
 * Hooks every component registration so that each activated instance implementing IHandle is
 * subscribed to the container's IEventAggregator. Handlers then receive published messages without
 * subscribing themselves.
 */
using Autofac;
using Autofac.Core;
using Caliburn.Micro;

namespace FirmwareUpdate.Utils
{
        public class EventAggregationAutoSubscriptionModule : Module
        {
                protected override void AttachToComponentRegistration(IComponentRegistry registry, IComponentRegistration registration)
                {
                        registration.Activated += OnComponentActivated;
                }

                private static void OnComponentActivated(object sender, ActivatedEventArgs<object> e)
                {
                        if (e == null) return;
                        if (e.Instance is IHandle handler) e.Context.Resolve<IEventAggregator>().Subscribe(handler);
                }
        }
}
