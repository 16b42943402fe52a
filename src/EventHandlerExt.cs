using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Extensions for EventHandlers to use for safer invocation
    /// </summary>
    public static class EventHandlerExt
    {
        /// <summary>
        /// Invokes this EventHandler and logs exceptions thrown from subscribers
        /// </summary>
        /// <param name="eventHandler">The EventHandler to invoke</param>
        /// <param name="source">The Object passed to the EventHandler as the source</param>
        public static void InvokeWithExceptionLogging(this EventHandler eventHandler, object source)
        {
            // A null handler means there are no subscribers, so nothing is invoked.
            if (eventHandler != null)
            {
                // This makes a copy of the invocation list.
                List<Delegate> invocationListCopy = eventHandler.GetInvocationList().ToList();
                // Subscribers run in invocation-list order. A throwing subscriber does not prevent
                // the later ones from running, and no exception reaches the caller.
                foreach (EventHandler eventHandlerDelegate in invocationListCopy)
                {
                    try
                    {
                        // Call each event handler separately. 
                        // Some of the subscribers may throw an exception.
                        // Use try/catch to safeguard immediate subscribers.
                        eventHandlerDelegate(source, EventArgs.Empty);
                    }
                    catch (Exception e)
                    {
                        // Target is null for static handlers, so the log then shows an empty
                        // target.
                        Log.WriteException(string.Format("EventHandler generated an error: {0}", eventHandlerDelegate.Target),"InternalError","PluginServices", e);
                    }
                }
            }
        }

        /// <summary>
        /// Invokes this EventHandler and logs exceptions thrown from subscribers
        /// </summary>
        /// <typeparam name="TEventArgs">The EventHandler's Event argument type. Must inherit from EventArgs</typeparam>
        /// <param name="eventHandler">The EventHandler to invoke</param>
        /// <param name="source">The Object passed to the EventHandler as the source</param>
        /// <param name="eventArgs">The TEventArgs object to pass to subscribed EventHandlers</param>
        public static void InvokeWithExceptionLogging<TEventArgs>(this EventHandler<TEventArgs> eventHandler, object source, TEventArgs eventArgs)
            where TEventArgs : EventArgs
        {
            if (eventHandler != null)
            {
                // This makes a copy of the invocation list.
                List<Delegate> invocationListCopy = eventHandler.GetInvocationList().ToList();
                // Every entry in an EventHandler<TEventArgs> invocation list has this type, so the
                // cast in the loop holds.
                foreach (EventHandler<TEventArgs> eventHandlerDelegate in invocationListCopy)
                {
                    try
                    {
                        // Call each event handler separately. 
                        // Some of the subscribers may throw an exception.
                        // Use try/catch to safeguard immediate subscribers.
                        eventHandlerDelegate(source, eventArgs);
                    }
                    catch (Exception e)
                    {
                        // The same eventArgs instance is passed to every subscriber, so changes
                        // made by one are seen by the later ones.
                        Log.WriteException(string.Format("EventHandler generated an error: {0}", eventHandlerDelegate.Target), "InternalError", "PluginServices", e);
                    }
                }
            }
        }
    }
}
