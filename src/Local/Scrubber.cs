using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// The folders a scrubber collapses. Any of them may be null; the most specific one wins
    /// (Job before Root, KernelHome before Root, and so on).
    /// </summary>
    public sealed class ScrubPaths
    {
        public string Root;         // <DATA>
        public string Job;          // <JOB>
        public string KernelHome;   // <KERNEL>
        public string Pack;         // <SKILL>
        public string RtKernel;     // <KERNEL> (the kernel's own runtime folder)
        public string UserProfile;  // <HOME>
    }

    /// <summary>
    /// Cleans text before it is kept or shown: local folders collapse to tokens
    /// (<c>&lt;JOB&gt;</c>, <c>&lt;SKILL&gt;</c>, <c>&lt;KERNEL&gt;</c>, <c>&lt;HOME&gt;</c>,
    /// <c>&lt;DATA&gt;</c>), token-shaped secrets and the job's own scrub terms are redacted, and the
    /// result is cut without splitting a surrogate pair.
    /// </summary>
    public sealed class Scrubber
    {
        /// <summary>The profile only: for text that belongs to no job.</summary>
        public static readonly Scrubber Default = new Scrubber(DefaultPaths(), null);

        private readonly List<KeyValuePair<Regex, string>> _roots = new List<KeyValuePair<Regex, string>>();
        private readonly List<string> _terms = new List<string>();

        public Scrubber(ScrubPaths paths, IList<string> terms)
        {
            if (paths != null)
            {
                var pairs = new List<KeyValuePair<string, string>>();
                Add(pairs, paths.Job, "<JOB>");
                Add(pairs, paths.Pack, "<SKILL>");
                Add(pairs, paths.KernelHome, "<KERNEL>");
                Add(pairs, paths.RtKernel, "<KERNEL>");
                Add(pairs, paths.Root, "<DATA>");
                Add(pairs, paths.UserProfile, "<HOME>");
                // Longer folders first, so a job folder under the data root becomes <JOB>, never
                // <DATA>\work\<id>. A stable sort keeps the order above for equal lengths.
                var sorted = new List<KeyValuePair<string, string>>(pairs);
                for (int i = 1; i < sorted.Count; i++)
                {
                    var x = sorted[i];
                    int j = i - 1;
                    while (j >= 0 && sorted[j].Key.Length < x.Key.Length) { sorted[j + 1] = sorted[j]; j--; }
                    sorted[j + 1] = x;
                }
                foreach (var kv in sorted)
                    _roots.Add(new KeyValuePair<Regex, string>(RootRx(kv.Key), kv.Value));
            }
            if (terms != null)
                foreach (string t in terms)
                    // Terms shorter than 3 characters would redact ordinary words.
                    if (!string.IsNullOrEmpty(t) && t.Trim().Length >= 3 && !_terms.Contains(t)) _terms.Add(t);
        }

        private static ScrubPaths DefaultPaths()
        {
            var p = new ScrubPaths();
            try { p.UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
            catch (Exception) { }
            return p;
        }

        private static void Add(List<KeyValuePair<string, string>> pairs, string dir, string token)
        {
            if (string.IsNullOrEmpty(dir)) return;
            string d = dir.TrimEnd('\\', '/');
            // A drive root or a bare name would swallow every path on the volume.
            if (d.Length < 4) return;
            pairs.Add(new KeyValuePair<string, string>(d, token));
        }

        /// <summary>The folder, with either separator between its parts, ending at a separator,
        /// the end of the text or a character no name goes on with.</summary>
        private static Regex RootRx(string dir)
        {
            var parts = dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var esc = new List<string>();
            foreach (string part in parts) esc.Add(Regex.Escape(part));
            string lead = dir.StartsWith("\\\\", StringComparison.Ordinal) ? @"[\\/]{2}"
                : dir.StartsWith("/", StringComparison.Ordinal) || dir.StartsWith("\\", StringComparison.Ordinal) ? @"[\\/]" : "";
            return new Regex(lead + string.Join(@"[\\/]+", esc.ToArray()) + @"(?![^\\/\s""'`;|,)\]}>])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>Local folders collapsed to their tokens. Null gives "".</summary>
        public string Path(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s;
            foreach (var kv in _roots)
            {
                string token = kv.Value;
                t = kv.Key.Replace(t, m => token);
            }
            return t;
        }

        /// <summary>Token-shaped secrets, authorizations, query strings and the scrub terms
        /// replaced. Null gives "".</summary>
        public string Redact(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = Log.Redact(s);
            foreach (string term in _terms)
            {
                int i = t.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                while (i >= 0)
                {
                    t = t.Substring(0, i) + "[redacted]" + t.Substring(i + term.Length);
                    i = t.IndexOf(term, i + 10, StringComparison.OrdinalIgnoreCase);
                }
            }
            return t;
        }

        /// <summary>Path, then Redact, then a cut at max characters.</summary>
        public string Text(string s, int max)
        {
            return Truncate(Redact(Path(s)), max);
        }

        /// <summary>True when the text carries a scrub term or a token-shaped secret: such text
        /// must not be written where the kernel reads it.</summary>
        public bool HasForbidden(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (RunRecord.LooksSecret(s)) return true;
            foreach (string term in _terms)
                if (s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>At most max characters; a cut never leaves half a surrogate pair. Null gives "".</summary>
        public static string Truncate(string s, int max)
        {
            if (s == null || max <= 0) return "";
            if (s.Length <= max) return s;
            int n = max;
            if (char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }
    }
}
