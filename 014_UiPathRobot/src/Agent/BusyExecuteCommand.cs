/*
 * Tracks whether a long-running operation is in progress and shows the WPF wait cursor while it
 * runs. StartExecute returns a disposable WaitCursor. Creating it sets IsExecuting and queues the
 * cursor override. Disposing it clears both, so callers wrap the work in a using block.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace UiPath.Robot.Agent
{
    class BusyExecuteCommand
    {
        private bool _executing;
        public bool IsExecuting
        {
            get { return _executing; }
            protected set { _executing = value; }
        }

        public WaitCursor StartExecute()
        {
            return new WaitCursor(this);
        }

        internal class WaitCursor : IDisposable
        {
            private BusyExecuteCommand _busyExecuteCmd;

            public WaitCursor(BusyExecuteCommand busyExecuteCmd)
            {
                _busyExecuteCmd = busyExecuteCmd;
                _busyExecuteCmd.IsExecuting = true;
                // InvokeAsync queues the cursor change on the UI dispatcher, so the flag is set at
                // once but the cursor changes only when the dispatcher runs the queued work.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Cursor cur = Cursors.Wait;
                    Mouse.OverrideCursor = cur;
                    return cur;
                });
            }

            public void Dispose()
            {
                _busyExecuteCmd.IsExecuting = false;
                // Requerying makes WPF re-run CanExecute for every command after the cursor is
                // reset.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Mouse.OverrideCursor = null;
                    // Force re-evaluation of all commands
                    CommandManager.InvalidateRequerySuggested();
                });
            }
        }
    }
}
