/*
 * Helpers that raise an event handler only when one is attached: one wraps a value in
 * EventArgs<T>, the other reports whether a handler ran.
 */
using System;
namespace CaptivatePrime
{
    public static class EventExtensions
    {
        public static void Invoke<T>(this EventHandler<EventArgs<T>> handler, object sender, T value)
        {
            EventHandler<EventArgs<T>> h = handler;
            if (h != null)
            {
                h(sender, new EventArgs<T>(value));
            }
        }

        public static bool TryInvoke<T>(this EventHandler<T> handler, object sender, T args)
            where T : EventArgs
        {
            EventHandler<T> h = handler;

            // Returns false without calling anything when nothing is subscribed.
            if (h == null)
            {
                return false;
            }

            h(sender, args);

            return true;
        }
    }
}
