using System;
using Autofac;
using Autofac.Core;
using Caliburn.Micro;

namespace SensorTester.Utils
{
    /// <summary>
    ///     Inspects all components to see if they are handlers of IEventAggregator and subscribes them if they are.
    /// </summary>
    public class EventAggregationAutoSubscriptionModule : Autofac.Module
    {
        /// <summary>
        ///     Attachs the component registration event
        /// </summary>
        /// <param name="registry">Autofac Registry</param>
        /// <param name="registration">Autofac registration.</param>
        protected override void AttachToComponentRegistration(IComponentRegistry registry,
                                                              IComponentRegistration registration)
        {
            // Autofac calls this once per registration in the container.
            if (registration is null)
            {
                throw new ArgumentNullException(nameof(registration));
            }

            // Activated fires for every instance this registration produces, so each new instance
            // of a handler is subscribed in turn.
            registration.Activated += OnComponentActivated;
        }

        /// <summary>
        ///     Called when component is activated
        /// </summary>
        /// <param name="sender">Calling object</param>
        /// <param name="e">Activation event arguments</param>
        private static void OnComponentActivated(object sender, ActivatedEventArgs<object> e)
        {
            if (e is null)
            {
                return;
            }

            if (e.Instance is IHandle componentAsHandler)
            {
                // Only components implementing IHandle are subscribed, using the aggregator
                // resolved from the activating context.
                e.Context.Resolve<IEventAggregator>().Subscribe(componentAsHandler);
            }
        }
    }
}
