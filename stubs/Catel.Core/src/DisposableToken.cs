// Stands in for Catel.Core's Catel.DisposableToken<T> (Catel is not served for net48).
using System;

namespace Catel
{
    /// <summary>
    /// Runs an action on creation and another on dispose, both given this token.
    /// </summary>
    public class DisposableToken<T> : IDisposable
    {
        private readonly Action<DisposableToken<T>> _dispose;
        private bool _disposed;

        public DisposableToken(T instance, Action<DisposableToken<T>> initialize, Action<DisposableToken<T>> dispose)
        {
            Instance = instance;
            _dispose = dispose;
            initialize?.Invoke(this);
        }

        public T Instance { get; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _dispose?.Invoke(this);
        }
    }
}
