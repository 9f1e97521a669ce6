using System;
using System.Threading;

namespace Catalog.Model
{
    /// <summary>
    /// Runs the writes of spatial items one at a time: Enter waits until no other spatial write
    /// is running, and disposing the returned scope lets the next one in.
    /// </summary>
    public sealed class SpatialScope : IDisposable
    {
        private static readonly SemaphoreSlim _Lock = new SemaphoreSlim(1, 1);
        private int _Disposed;

        private SpatialScope()
        {
        }

        public static SpatialScope Enter()
        {
            _Lock.Wait();
            return new SpatialScope();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _Disposed, 1) == 0)
                _Lock.Release();
        }
    }
}
