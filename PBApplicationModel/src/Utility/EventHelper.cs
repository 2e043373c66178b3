using System;

namespace Melretro.Pointbackup.Application.ManagementModels.Utility
{
    public static class EventHelper
    {
        /// <summary>
        /// If any instance subscriber has a null Target, no subscriber is called at all. Static
        /// method handlers have a null Target too, and are called like the others.
        /// </summary>
        public static void Raise<T>(EventHandler<T> handler, Object sender, T eventArgs) where T : EventArgs
        {
            if (handler != null)
            {
                // If any subscriber is null means it doesn't exist.
                Delegate[] subscribers = handler.GetInvocationList();
                foreach (var subscriber in subscribers)
                {
                    if (subscriber.Target == null && !subscriber.Method.IsStatic)
                    {
                        return;
                    }
                }

                handler(sender, eventArgs);
            }
        }

        /// <summary>
        /// The non-generic overload calls every subscriber without checking Target.
        /// </summary>
        public static void Raise(EventHandler handler, Object sender, EventArgs eventArgs)
        {
            if (handler != null)
            {
                handler(sender, eventArgs);
            }
        }
    }
}
