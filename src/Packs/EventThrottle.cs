/*
 * Rate-limits progress events so that at most one is emitted per interval, keeping only the newest
 * builder while it waits. Post either sends at once or arms a one-shot timer, and Fire then sends
 * whichever builder was posted last. Flush cancels any pending send and emits immediately.
 * Builders run only at send time, outside the lock, via Send, which logs and swallows their
 * failures.
 */
using System;
using System.Diagnostics;
using System.Threading;
using FenviZa.Client.Mods;

namespace FenviZa.Client.Packs
{
    internal sealed class EventThrottle
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly Action<object> _emit;
        private readonly object _g = new object();
        private readonly int _ms;
        /// <summary>
        /// Starts far below any clock reading, so the first Post always sends immediately.
        /// </summary>
        private long _last = -4611686018427387904L;
        private bool _armed;
        private Func<object> _build;
        private Timer _timer;

        public EventThrottle(Action<object> emit, int ms) { _emit = emit; _ms = Math.Max(1, ms); }

        public void Post(Func<object> build)
        {
            bool now = false;
            lock (_g)
            {
                _build = build;
                if (_armed) return;
                long t = Clock.ElapsedMilliseconds;
                if (t - _last >= _ms) { _last = t; now = true; }
                else
                {
                    _armed = true;
                    // Example: with _ms at 100, a send at 1000 and a Post at 1030 arm the timer
                    // for 70 ms, so the latest builder goes out near 1100.
                    long delay = _ms - (t - _last);
                    if (_timer == null) _timer = new Timer(delegate { Fire(); }, null, Timeout.Infinite, Timeout.Infinite);
                    _timer.Change(delay, Timeout.Infinite);
                }
            }
            if (now) Send(build);
        }

        public void Flush(Func<object> build)
        {
            lock (_g) { _armed = false; _build = null; if (_timer != null) _timer.Change(Timeout.Infinite, Timeout.Infinite); _last = Clock.ElapsedMilliseconds; }
            Send(build);
        }

        private void Fire()
        {
            Func<object> b; lock (_g) { if (!_armed) return; _armed = false; _last = Clock.ElapsedMilliseconds; b = _build; }
            if (b != null) Send(b);
        }

        private void Send(Func<object> b)
        {
            try { object o = b(); if (o != null) _emit(o); }
            catch (Exception e) { Log.Warn("packs: progress event failed: {0}", e.GetType().Name); }
        }
    }
}
