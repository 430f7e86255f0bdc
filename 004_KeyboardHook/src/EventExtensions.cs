/*
 * Raises an EventHandler so that each subscriber runs on the thread its target belongs to.
 * Handlers whose target is a WPF DispatcherObject are queued to that object's dispatcher. Targets
 * implementing ISynchronizeInvoke that report InvokeRequired are posted through BeginInvoke. All
 * others, static handlers included, run at once on the calling thread, and queued handlers run
 * after the method returns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

namespace KeyboardHook {
    static class EventExtensions {
        public static void ThreadAwareRaise<TEventArgs>(
            this EventHandler<TEventArgs> customEvent,
            object sender,
            TEventArgs e) where TEventArgs : EventArgs {
            var invocationList = customEvent?.GetInvocationList().OfType<EventHandler<TEventArgs>>();

            if (invocationList != null)
                foreach (var handler in invocationList) {
                    switch (handler.Target) {
                        case DispatcherObject dispatcherObject:
                            dispatcherObject.Dispatcher.BeginInvoke(handler, sender, e);
                            break;
                        case ISynchronizeInvoke invokeInstance when invokeInstance.InvokeRequired:
                            invokeInstance.BeginInvoke(handler, new[] { sender, (object)e });
                            break;
                        default:
                            handler(sender, e);
                            break;
                    }
                }
        }
    }
}
