/*
 * Tracks activity so an idle host can be detected: each RefContext scope raises a shared count and
 * restarts a shared stopwatch under one lock, and IsIdle is true only after a minute with no scope
 * opened or closed and none still open.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace UiPath.Vision.Host.Service
{
    internal abstract class HostServiceBase
    {
        private static readonly TimeSpan SAutoCloseIdleTime = TimeSpan.FromMinutes(1);
        private static readonly Stopwatch SIdleStopwath = Stopwatch.StartNew();
        private static readonly object SSyncObject = new object();

        private static int _sRefCount = 0;

        public void Shutdown()
        {
            Application.Exit();
        }

        public bool Ping()
        {
            return true;
        }

        public static bool IsIdle()
        {
            lock (SSyncObject)
            {
                // A call lasting over a minute still counts as busy, because its open scope keeps
                // the count above zero.
                return SIdleStopwath.Elapsed > SAutoCloseIdleTime && _sRefCount <= 0;
            }
        }

        internal class RefContext : IDisposable
        {
            public RefContext()
            {
                lock (SSyncObject)
                {
                    ++_sRefCount;
                    SIdleStopwath.Restart();
                }
            }

            public void Dispose()
            {
                lock (SSyncObject)
                {
                    // Restarting on close as well means the idle minute is measured from the end
                    // of the last call, not its start.
                    SIdleStopwath.Restart();
                    --_sRefCount;
                }
            }
        }
    }
}
