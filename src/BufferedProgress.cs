/*
 * Report stores the value and bumps a version under a lock, then Schedule posts Deliver to the
 * control's UI thread with BeginInvoke unless a delivery is already pending. Deliver hands the
 * newest value to the handler, clears the pending flag and posts again if the version moved
 * meanwhile, so a value reported during the handler is not lost.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WelleVik
{
    /// <summary>
    /// UI updates produced by worker threads are frequent on large file sets.
    /// This bridge keeps only the newest progress and schedules at most one UI
    /// callback at a time.
    /// </summary>
    internal sealed class BufferedProgress<T> : IProgress<T>
    {
        private readonly Control _control;
        private readonly Action<T> _handler;
        private readonly object _sync = new object();
        private T _latest;
        /// <summary>
        /// 1 while a Deliver is posted or running, 0 otherwise; it is switched with Interlocked so
        /// concurrent Report calls post only once.
        /// </summary>
        private int _scheduled;
        private long _version;

        public BufferedProgress(Control control, Action<T> handler)
        {
            _control = control;
            _handler = handler;
        }

        public void Report(T value)
        {
            lock (_sync)
            {
                _latest = value;
                _version++;
            }
            Schedule();
        }

        private void Schedule()
        {
            if (Interlocked.Exchange(ref _scheduled, 1) != 0)
                return;

            try
            {
                // With a disposed control or no handle, the flag is reset and nothing is posted,
                // so the value waits for the next Report.
                if (_control.IsDisposed || !_control.IsHandleCreated)
                {
                    Interlocked.Exchange(ref _scheduled, 0);
                    return;
                }

                _control.BeginInvoke((Action)Deliver);
            }
            catch
            {
                Interlocked.Exchange(ref _scheduled, 0);
            }
        }

        private void Deliver()
        {
            T value;
            long version;
            lock (_sync)
            {
                value = _latest;
                version = _version;
            }

            try
            {
                // Handler exceptions are swallowed so that the pending flag is still cleared
                // afterwards.
                _handler(value);
            }
            catch
            {
            }

            Interlocked.Exchange(ref _scheduled, 0);
            lock (_sync)
            {
                if (_version != version)
                    Schedule();
            }
        }
    }
}
