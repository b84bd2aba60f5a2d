using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Impl
{
    /// <summary>
    /// Multiple non concurrent thread access to a shared resource based on key
    /// Example: key could be a path to a file location, so only one thread at a time modifies
    /// that specific file
    /// </summary>
    public sealed class ReentrancyKeyLocker
    {
        /// <summary>
        /// Acquire the lock for the given key
        /// </summary>
        public Task<IDisposable> LockAsync(string key)
        {
            SingleThreadedLock stLock;
            Task waitTask;
            lock (_locks)
            {
                if (!_locks.TryGetValue(key, out stLock))
                {
                    stLock = new SingleThreadedLock();
                    _locks.Add(key, stLock);
                }
                waitTask = stLock.WaitAsync();
            }

            Releaser releaser = new Releaser(this, stLock, key);

            // The continuation hands back the releaser once the key's semaphore is acquired;
            // disposing it releases the key.
            return waitTask.ContinueWith(
                (_, state) => (IDisposable)state,
                releaser,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        public int Count
        {
            get
            {
                return _locks.Count;
            }
        }

        Dictionary<string, SingleThreadedLock> _locks = new Dictionary<string, SingleThreadedLock>();

        sealed class Releaser : IDisposable
        {
            private readonly SingleThreadedLock _toRelease;
            private readonly string _key;
            private readonly ReentrancyKeyLocker _keyLocker;
            public Releaser(ReentrancyKeyLocker keyLocker, SingleThreadedLock toRelease, string key)
            {
                _keyLocker = keyLocker;
                _toRelease = toRelease;
                _key = key;
            }

            public void Dispose()
            {
                // Release returns true only when no one else is waiting, so the entry is dropped
                // while still unheld.
                lock (_keyLocker._locks)
                {
                    if (_toRelease.Release())
                    {
                        // last waiter to be removed, remove it from locks
                        _keyLocker._locks.Remove(_key);
                    }
                }
            }
        }

        /// <summary>
        /// A one-slot semaphore plus a waiter count; the count includes the current holder, so it
        /// reaches zero only after everyone has released.
        /// </summary>
        class SingleThreadedLock
        {
            readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
            int _waitersCount = 0;

            public bool Release()
            {
                _waitersCount--;
                _semaphore.Release();
                return _waitersCount == 0;
            }

            public Task WaitAsync()
            {
                _waitersCount++;
                return _semaphore.WaitAsync();
            }
        }
    }

}
