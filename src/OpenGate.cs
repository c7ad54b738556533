/*
 * Decides whether an external link may be opened. A non-web scheme fails first; with host
 * enforcement on, the host must pass the context's IOpenPolicy or equal the fallback host; finally
 * a sliding one-minute window caps opens.
 */
using System;
using System.Collections.Concurrent;

namespace FenviZa.Client {
    // FenviZa — гейт внешних ссылок: только http(s), при enforce — разрешённый
    // хост, не больше PerMinute открытий за минуту.
    internal sealed class OpenGate {
        public const int PerMinute = 6;

        /// <summary>
        /// Tells the caller which check refused the link.
        /// </summary>
        public enum Verdict { Allow, Scheme, Host, Rate }

        private readonly ShellHost _ctx;
        private readonly bool _enforceHosts;
        private readonly string _fallbackHost;   // хост на случай без IOpenPolicy
        /// <summary>
        /// The clock can be supplied from outside; without one it uses UtcNow.
        /// </summary>
        private readonly Func<DateTime> _clock;
        private readonly System.Collections.Generic.Queue<DateTime> _recent =
            new System.Collections.Generic.Queue<DateTime>();

        public OpenGate(ShellHost ctx, bool enforceHosts, string fallbackHost,
                        Func<DateTime> clock) {
            _ctx = ctx;
            _enforceHosts = enforceHosts;
            // Null becomes empty, which allows no host when there is no policy.
            _fallbackHost = (fallbackHost ?? "").ToLowerInvariant();
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public Verdict Check(Uri u) {
            if (!AppWeb.IsWebUri(u)) return Verdict.Scheme;
            if (_enforceHosts && !HostAllowed(u)) return Verdict.Host;
            // Entries 60 s or older leave the front of the queue, and only allowed opens are
            // recorded. With six opens at 0 to 50 s, one at 55 s returns Rate, while one at 61 s
            // drops the 0 s entry and passes.
            lock (_recent) {
                DateTime now = _clock();
                while (_recent.Count > 0 &&
                       (now - _recent.Peek()).TotalSeconds >= 60) _recent.Dequeue();
                if (_recent.Count >= PerMinute) return Verdict.Rate;
                _recent.Enqueue(now);
            }
            return Verdict.Allow;
        }

        // Хост проверяет IOpenPolicy из контекста; сбой политики — отказ.
        private bool HostAllowed(Uri u) {
            IOpenPolicy pol = _ctx == null ? null : _ctx.TryGet<IOpenPolicy>();
            if (pol != null) {
                try { return pol.Allowed(u); }
                catch (Exception ex) {
                    Log.Warn("open: policy failed: {0}", ex.GetType().Name);
                    return false;
                }
            }
            // Без политики — разрешён только хост fallback.
            return _fallbackHost.Length > 0 &&
                   string.Equals(u.Host, _fallbackHost, StringComparison.OrdinalIgnoreCase);
        }
    }
}
