/*
 * Subscribing an async handler to a stream of loads: accept picks the values handed to the
 * handler, stop names the value that ends the subscription (it is not handled). Handlers run one
 * after another in the order the values came; a failure is logged and ends the subscription.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace CaptivatePrime.Utils
{
    public static class AsyncSubscribeExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Func<T, Task> onNext, Func<T, bool> accept, Func<T, bool> stop)
        {
            return source.TakeWhile(x => !stop(x))
                .Where(accept)
                .Select(x => Observable.FromAsync(() => onNext(x)))
                .Concat()
                .Subscribe(_ => { }, e => Logger.WriteLine("SUBSCRIBE_ERROR", typeof(T).Name, e.Message, e.StackTrace));
        }
    }
}
