using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FenviZa.Client
{
    /// <summary>
    /// Command-line options, for both builds.
    ///
    /// Everything that would let a user point the application somewhere is a
    /// developer feature and is honoured _only_ in a development build. In the
    /// product build those switches are accepted, ignored and reported as
    /// ignored, so a stray shortcut argument cannot open DevTools or aim the
    /// window at another origin.
    /// </summary>
    internal sealed class Options
    {
        // Development only (refused in the product build)
        public string Root;          // UI folder
        public string Page;          // entry page, relative to Root
        public string Query;         // extra query for the page
        public string Api;           // --api=URL: the service address this copy talks to
        public bool   DevTools;      // allow DevTools
        public string Profile;       // WebView2 user data folder
        public string SettingsFile;  // settings file to use instead of the default

        /// <summary>
        /// True whenever --shot supplied a path. It is not a development switch, so this holds in
        /// the product build too.
        /// </summary>
        public bool IsShot => Shot != null;

        // Honoured in both builds
        public string Lang;          // zh | en | ru (else the system language)
        public int    Width;
        public int    Height;

        /// <summary>
        /// Both sides must be set. TryParseSize only yields sizes of at least 200x150, so 0 here
        /// means no --size was given.
        /// </summary>
        public bool SizeGiven => Width > 0 && Height > 0;
        public string Shot;          // --shot: path of the screenshot to take

        /// <summary>Echo the log to the console (--verbose). Honoured in both builds.</summary>
        public bool Verbose;

        /// <summary>Serve canned answers so the page renders without a service (--demo).</summary>
        public bool Demo;
        /// <summary>
        /// The default is 10000 ms, a 10 s navigation timeout. Settle adds 700 ms after load before
        /// the shot is taken.
        /// </summary>
        public int Wait   = 10000;   // --shot: ms to wait for navigation
        public int Settle = 700;     // --shot: ms to let layout/fonts settle after load

        // Development switches a user must never be able to use
        public static readonly string[] DevOnly =
        {
            "--root", "--page", "--query", "--api",
            "--devtools", "--profile", "--settings",
        };

        // ---- parsing ---------------------------------------------------------

        public readonly List<string> Errors  = new List<string>();
        public readonly List<string> Raw     = new List<string>();
        public readonly List<string> Ignored = new List<string>();  // product-build switches that were ignored

        /// <summary>
        /// Takes the build from Build.Dev, so callers cannot widen what the product build honours.
        /// </summary>
        public static Options Parse(string[] args) { return Parse(args, Build.Dev); }

        /// <param name="dev">Whether development switches are honoured. Tests
        /// always pass the build they are written for.</param>
        public static Options Parse(string[] args, bool dev)
        {
            var o = new Options();
            // Null args give all defaults with no errors.
            if (args == null) return o;

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Raw keeps every argument as typed, empty ones included. A separate value is
                // appended as well.
                o.Raw.Add(a);
                if (string.IsNullOrEmpty(a)) continue;

                // Split --key=value and --key value
                string key = a;
                string val = null;
                bool inline = false;
                if (a.StartsWith("--", System.StringComparison.Ordinal))
                {
                    int eq = a.IndexOf('=');
                    // Requiring eq > 2 keeps "--=x" whole, and it then fails as an unknown option.
                    // "--lang=" yields an empty value, not a missing one.
                    if (eq > 2) { key = a.Substring(0, eq); val = a.Substring(eq + 1); inline = true; }
                }
                else
                {
                    o.Errors.Add("unexpected argument: " + a);
                    continue;
                }
                // Only the key is lowercased, so "--ROOT" still matches DevOnly. Values keep their
                // case.
                key = key.ToLowerInvariant();
                bool devOnly = System.Array.IndexOf(DevOnly, key) >= 0;

                // Flags
                if (key == "--devtools" || key == "--verbose" || key == "--demo")
                {
                    // Of the three flags only --devtools is in DevOnly. --verbose and --demo apply
                    // in either build. "--demo=1" still sets the flag and drops the value.
                    if (devOnly && !dev) o.Ignored.Add(key);
                    else if (key == "--devtools") o.DevTools = true;
                    else if (key == "--verbose") o.Verbose = true;
                    else o.Demo = true;
                    continue;
                }

                bool takesValue =
                    key == "--root" || key == "--page" || key == "--query" ||
                    key == "--lang" || key == "--size" || key == "--profile" ||
                        key == "--shot" || key == "--wait" || key == "--settle" ||
                        key == "--settings" || key == "--api";
                if (!takesValue) { o.Errors.Add("unknown option: " + a); continue; }

                if (!inline)
                {
                    // A value switch as the last argument has nothing after it to take.
                    if (i + 1 >= args.Length) { o.Errors.Add("missing value for " + key); continue; }
                    // The next argument is taken whatever it looks like. "--page --devtools" sets
                    // Page to "--devtools" rather than reading a flag.
                    val = args[++i];
                    o.Raw.Add(val);
                }

                // The value is consumed before the dev-only check. An ignored "--root X" therefore
                // does not leave X behind to be reported as an unexpected argument.
                if (devOnly && !dev) { o.Ignored.Add(key); continue; }

                switch (key)
                {
                    case "--root":    o.Root    = val; break;
                    case "--page":    o.Page    = val; break;
                    case "--query":   o.Query   = val; break;
                    case "--profile": o.Profile = val; break;
                    case "--shot":    o.Shot    = val; break;
                    case "--settings": o.SettingsFile = val; break;
                    // An address, so it has to be one: an absolute http(s) URL
                    // without query, fragment or user info.
                    case "--api":
                        Uri api;
                        // TrimStart('?') lets a bare trailing "?" count as no query.
                        if (Uri.TryCreate((val ?? "").Trim(), UriKind.Absolute, out api)
                            && (api.Scheme == Uri.UriSchemeHttp || api.Scheme == Uri.UriSchemeHttps)
                            && string.IsNullOrEmpty(api.Query.TrimStart('?'))
                            && string.IsNullOrEmpty(api.Fragment)
                            && string.IsNullOrEmpty(api.UserInfo))
                        {
                            o.Api = api.GetLeftPart(UriPartial.Path).TrimEnd('/');
                        }
                        else o.Errors.Add("--api must be an http(s) address without query (got '" + val + "')");
                        break;
                    case "--lang":
                        string lang = (val ?? "").Trim().ToLowerInvariant();
                        // Surrounding space and case are forgiven, so " EN " becomes "en".
                        if (lang == "zh" || lang == "en" || lang == "ru") o.Lang = lang;
                        else o.Errors.Add("--lang must be zh, en or ru (got '" + val + "')");
                        break;
                    case "--size":
                        int w, h;
                        if (TryParseSize(val, out w, out h)) { o.Width = w; o.Height = h; }
                        else o.Errors.Add("--size must look like 1280x800 (got '" + val + "')");
                        break;
                    case "--wait":
                        int iw;
                        // Zero is accepted, meaning no wait; negatives are refused.
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out iw) && iw >= 0) o.Wait = iw;
                        else o.Errors.Add("--wait must be a non-negative number of milliseconds");
                        break;
                    case "--settle":
                        int isl;
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out isl) && isl >= 0) o.Settle = isl;
                        else o.Errors.Add("--settle must be a non-negative number of milliseconds");
                        break;
                }
            }
            return o;
        }

        public static bool TryParseSize(string s, out int w, out int h)
        {
            w = h = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // '*', ',' and either case of 'x' all separate the numbers, so "1280*800", "1280,800"
            // and "1280X800" all parse.
            string[] parts = s.Trim().ToLowerInvariant().Replace('*', 'x').Replace(',', 'x').Split('x');
            // Exactly two parts are required, so "1280x800x2" and "1280" fail.
            if (parts.Length != 2) return false;
            // w and h may hold parsed numbers even when the bounds check fails. Callers use them
            // only on true.
            if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)) return false;
            if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) return false;
            // Sane bounds.
            return w >= 200 && h >= 150 && w <= 7680 && h <= 4320;
        }

        // ---- selection helpers -----------------------------------------------

        public static string SystemLang()
        {
            string c = "";
            // If the culture cannot be read, or its name is empty as for the invariant culture,
            // the result is "en".
            try { c = System.Globalization.CultureInfo.CurrentUICulture.Name ?? ""; } catch { }
            c = c.ToLowerInvariant();
            // Prefix match, so "zh-CN", "zh-TW" and "zh-Hant" all map to "zh".
            if (c.StartsWith("zh")) return "zh";
            if (c.StartsWith("ru")) return "ru";
            return "en";
        }

        /// <summary>Entry page, relative to the root, for this kind of root.</summary>
        public static string DefaultPage(RootKind kind)
        {
            // The product root keeps the page under app/; any other root
            // serves index.html at its top.
            return kind == RootKind.Product ? "app/index.html" : "index.html";
        }

        /// <summary>
        /// Overload that discards the root kind.
        /// </summary>
        public static string ResolveRoot(string given)
        {
            RootKind kind;
            return ResolveRoot(given, Build.Dev, out kind);
        }

        public static string ResolveRoot(string given, bool dev, out RootKind kind)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // The product always uses its distribution UI folder. The design
            // reference is a development root only.
            string product = Path.Combine(exeDir, "ui");
            kind = RootKind.Product;
            if (!dev) return Path.GetFullPath(product);

            if (!string.IsNullOrEmpty(given))
            {
                kind = RootKind.Given;
                // Surrounding whitespace and quotes from a shortcut are stripped. If normalising
                // throws, the raw text is returned and the kind stays Given.
                try { return Path.GetFullPath(given.Trim().Trim('"')); }
                catch { return given; }
            }

            // Distribution package: ui next to the exe
            if (Directory.Exists(product)) return product;

            // Development: walk up from the executable to the nearest
            // folder that carries the UI folder, so the exe works no
            // matter where it is built or dropped.
            try
            {
                DirectoryInfo d = new DirectoryInfo(exeDir);
                for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
                {
                    string cand = Path.Combine(d.FullName, "ui");
                    if (File.Exists(Path.Combine(cand, @"app\index.html"))) return cand;
                }
            }
            catch { /* fall through below */ }

            // Otherwise look for the design reference folder further up.
            try
            {
                DirectoryInfo d = new DirectoryInfo(exeDir);
                for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
                {
                    string cand = Path.Combine(d.FullName, "客户端界面方案");
                    // A design root is served by DefaultPage as index.html at its top.
                    if (Directory.Exists(cand)) { kind = RootKind.Design; return cand; }
                }
            }
            catch { }

            // Nothing was found: the missing product path comes back with kind Product.
            return product;
        }
    }
}
