/*
 * The pages' messaging service: one shared instance with which a page subscribes a callback to
 * a named message (e.g. MessageKeys.LanguageChange). The callbacks are kept per message name, in
 * order of subscription.
 */
using System;
using System.Collections.Generic;

namespace CaptivatePrime.Services
{
    public class MessagingService
    {
        readonly Dictionary<string, List<Delegate>> subscriptions = new Dictionary<string, List<Delegate>>();

        public static MessagingService Current { get; } = new MessagingService();

        /// <summary>
        /// Adds the callback to those of the message; it is called with the message's argument.
        /// </summary>
        public void Subscribe<T>(string message, Action<T> callback)
        {
            lock (subscriptions)
            {
                List<Delegate> list;
                if (!subscriptions.TryGetValue(message, out list))
                {
                    list = new List<Delegate>();
                    subscriptions[message] = list;
                }
                list.Add(callback);
            }
        }
    }
}
