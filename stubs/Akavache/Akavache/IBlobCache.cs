/*
 * Stand-in for the Akavache package: the blob cache interface. Keys map to byte arrays with an
 * optional absolute expiry; every call returns an IObservable, and a missing or expired key makes
 * Get signal KeyNotFoundException through OnError.
 */
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<Unit> Insert(string key, byte[] data, DateTimeOffset? absoluteExpiration = null);

        IObservable<byte[]> Get(string key);

        IObservable<IEnumerable<string>> GetAllKeys();

        IObservable<Unit> Invalidate(string key);

        IObservable<Unit> InvalidateAll();

        IObservable<Unit> Flush();

        IObservable<Unit> Vacuum();
    }
}
