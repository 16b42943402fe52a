/*
 * Runs delegates on a WPF dispatcher assigned through the Dispatcher property, marshalling only
 * when the caller is on another thread; with no dispatcher set, delegates run directly on the
 * calling thread.
 */
using System;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class DispatcherService:IDispatcherService, IDispatcherContainer
    {
        public DispatcherService() { }

        public void Initialize()
        {}

        public Dispatcher Dispatcher { get; set; }

        public void Invoke(Delegate method, params object[] args)
        {
            // Dispatcher.Invoke blocks until the delegate has run on the dispatcher thread.
            if (Dispatcher != null && !Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(method, DispatcherPriority.Normal, args);
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            // Off-thread calls are queued and return at once, but on the dispatcher thread or with
            // no dispatcher the delegate runs synchronously before returning.
            if (Dispatcher != null && !Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(method, DispatcherPriority.Normal, args);
            }
            else
            {
                method.DynamicInvoke(args);
            }

        }

    }
}
