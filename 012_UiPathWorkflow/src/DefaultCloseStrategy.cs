using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace UiPath.Workflow
{
    /// <summary>
    /// Asks each item in turn whether it may close, stopping at the first refusal.
    /// </summary>
    internal class DefaultCloseStrategy<T> : ICloseStrategy<T>
    {
        private List<T> _closable;
        private bool _finalResult;
        private readonly bool _closeConductedItemsWhenConductorCannotClose;

        public DefaultCloseStrategy(bool closeConductedItemsWhenConductorCannotClose = false)
        {
            _closeConductedItemsWhenConductorCannotClose = closeConductedItemsWhenConductorCannotClose;
        }

        public void Execute(IEnumerable<T> toClose, Action<bool, IEnumerable<T>> callback)
        {
            _finalResult = true;
            _closable = new List<T>();
            // Starts as though a previous item allowed closing, so the first item is always
            // evaluated.
            Evaluate(true, toClose.GetEnumerator(), callback);
        }

        private void Evaluate(bool result, IEnumerator<T> enumerator, Action<bool, IEnumerable<T>> callback)
        {
            _finalResult &= result;

            // Stops once the sequence ends or any item has refused; later items are never asked.
            if (!enumerator.MoveNext() || !_finalResult)
            {
                // Items that agreed are reported only when the flag is set; otherwise an empty
                // list is passed.
                callback(_finalResult, _closeConductedItemsWhenConductorCannotClose ? _closable : new List<T>());
                _closable = null;
                return;
            }

            var closable = enumerator.Current;

            if (closable is IGuardClose guard)
            {
                // CanClose may answer asynchronously, so the recursion continues from its callback
                // rather than a loop.
                guard.CanClose(canClose =>
                {
                    if (canClose)
                    {
                        _closable.Add(closable);
                    }

                    Evaluate(canClose, enumerator, callback);
                });
            }
            else
            {
                _closable.Add(closable);
                Evaluate(true, enumerator, callback);
            }
        }
    }

}
