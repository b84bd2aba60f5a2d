/*
 * Decides whether a sequence of items may close by asking each item that implements IGuardClose in
 * turn, stopping at the first refusal. Execute resets the shared fields, then Evaluate walks the
 * enumerator and re-enters itself from each guard's callback. ExecuteAsync wraps the same walk in
 * a task.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace UiPath.Workflow.Utilities
{
    internal class DefaultCloseStrategy<T> : ICloseStrategy<T>
    {
        private List<T> _closable;
        private bool _finalResult;
        private readonly bool _closeConductedItemsWhenConductorCannotClose;

        public DefaultCloseStrategy(bool closeConductedItemsWhenConductorCannotClose = false)
        {
            _closeConductedItemsWhenConductorCannotClose = closeConductedItemsWhenConductorCannotClose;
        }

        public System.Threading.Tasks.Task<ICloseResult<T>> ExecuteAsync(IEnumerable<T> toClose, System.Threading.CancellationToken cancellationToken = default)
        {
            var result = new System.Threading.Tasks.TaskCompletionSource<ICloseResult<T>>();
            // The callback completes the task, so the task finishes only when Evaluate reaches the
            // end of the sequence or a refusal.
            Execute(toClose, (canClose, closeable) => result.SetResult(new CloseResult<T>(canClose, closeable)));
            return result.Task;
        }

        public void Execute(IEnumerable<T> toClose, Action<bool, IEnumerable<T>> callback)
        {
            // These fields hold the state of one run, so each call must start from a fresh result
            // and a fresh list.
            _finalResult = true;
            _closable = new List<T>();
            Evaluate(true, toClose.GetEnumerator(), callback);
        }

        private static async void CanClose(IGuardClose guard, Action<bool> callback) => callback(await guard.CanCloseAsync());

        private void Evaluate(bool result, IEnumerator<T> enumerator, Action<bool, IEnumerable<T>> callback)
        {
            // The result is AND-ed, so one false makes the outcome false for the rest of the run.
            _finalResult &= result;

            if (!enumerator.MoveNext() || !_finalResult)
            {
                // The list handed back depends only on the constructor flag, not on the outcome.
                // Example: with A (no guard), B (guard returns false) and C, A is collected, B
                // refuses, C is never asked, and the callback gets false with [A] if the flag is
                // set, or an empty list otherwise.
                callback(_finalResult, _closeConductedItemsWhenConductorCannotClose ? _closable : new List<T>());
                _closable = null;
                return;
            }

            var closable = enumerator.Current;

            if (closable is IGuardClose guard)
            {
                CanClose(guard, canClose =>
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
