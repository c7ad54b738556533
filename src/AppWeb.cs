using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace FenviZa.Client
{
    // The web side of the shell: the app, shell and cache origins, app URLs and their query,
    // mapping an app URL onto the UI root, and the WebView2 settings every view gets.
    internal static class AppWeb
    {
        const string AppHostName = "app.fenviza.example";
        const string ShellHostName = "shell.fenviza.example";
        const string AppOrigin = "https://" + AppHostName;

        /// <summary>The window and page background, #0A0C0F (the hint page's CSS and the WebView2 default colour).</summary>
        public static readonly Color Background = Color.FromArgb(0x0A, 0x0C, 0x0F);

        /// <summary>Removes every inherited WEBVIEW2_* variable from this process, so no outside setting can
        /// relocate the runtime, the profile or the browser arguments. Returns the names removed, sorted.</summary>
        public static List<string> ClearWebView2Environment()
        {
            var cleared = new List<string>();
            foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            {
                string name = e.Key as string;
                if (name == null || !name.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase)) continue;
                Environment.SetEnvironmentVariable(name, null);
                cleared.Add(name);
            }
            cleared.Sort(StringComparer.OrdinalIgnoreCase);
            return cleared;
        }

        /// <summary>An app window, not a browser: no browser menus, zoom, status bar, autofill or host
        /// objects; DevTools (with the context menu and browser keys) only when asked for.</summary>
        public static void ApplySettings(CoreWebView2Settings s, bool devTools)
        {
            s.IsScriptEnabled = true;
            s.IsWebMessageEnabled = true;
            s.AreHostObjectsAllowed = false;
            s.AreDevToolsEnabled = devTools;
            s.AreDefaultContextMenusEnabled = devTools;
            s.AreBrowserAcceleratorKeysEnabled = devTools;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
        }

        // ---------------- app URLs ----------------

        /// <summary>https://app.fenviza.example/&lt;page&gt; with hosted=1 and lang when asked, then the extra
        /// query. The page may carry its own query and fragment.</summary>
        public static string BuildAppUrl(string page, string extraQuery, bool hosted, string lang)
        {
            string p = (page ?? "").TrimStart('/');
            string frag = "";
            int h = p.IndexOf('#');
            if (h >= 0) { frag = p.Substring(h); p = p.Substring(0, h); }
            string url = AppOrigin + "/" + p;
            if (hosted) url = WithParam(url, "hosted", "1");
            if (lang != null) url = WithParam(url, "lang", lang);
            string extra = (extraQuery ?? "").TrimStart('?', '&');
            if (extra.Length > 0) url += (url.IndexOf('?') >= 0 ? "&" : "?") + extra;
            return url + frag;
        }

        /// <summary>The page without its query or fragment.</summary>
        public static string PagePathOnly(string page)
        {
            if (page == null) return null;
            int cut = page.IndexOfAny(new[] { '?', '#' });
            return cut >= 0 ? page.Substring(0, cut) : page;
        }

        /// <summary>The page an app URL shows, relative to the root, with its query but without the
        /// hosted flag the shell adds itself; null for any other URL.</summary>
        public static string RelativePageOf(Uri u)
        {
            if (!IsAppUri(u)) return null;
            string path = u.AbsolutePath.TrimStart('/');
            var keep = new List<string>();
            foreach (string kv in u.Query.TrimStart('?').Split('&'))
                if (kv.Length > 0 && ParamName(kv) != "hosted") keep.Add(kv);
            return keep.Count > 0 ? path + "?" + string.Join("&", keep.ToArray()) : path;
        }

        /// <summary>The decoded value of the first query parameter of that name, "" when it has no value,
        /// null when absent.</summary>
        public static string GetParam(string url, string name)
        {
            if (url == null) return null;
            int h = url.IndexOf('#');
            if (h >= 0) url = url.Substring(0, h);
            int q = url.IndexOf('?');
            if (q < 0) return null;
            foreach (string kv in url.Substring(q + 1).Split('&'))
            {
                if (kv.Length == 0 || ParamName(kv) != name) continue;
                int e = kv.IndexOf('=');
                return e >= 0 ? Unescape(kv.Substring(e + 1)) : "";
            }
            return null;
        }

        /// <summary>The URL with that parameter set to value: replaced where it stands, else appended.</summary>
        public static string WithParam(string url, string name, string value)
        {
            if (url == null) return null;
            string frag = "";
            int h = url.IndexOf('#');
            if (h >= 0) { frag = url.Substring(h); url = url.Substring(0, h); }
            int q = url.IndexOf('?');
            string head = q >= 0 ? url.Substring(0, q) : url;
            string pair = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? "");
            var parts = new List<string>();
            bool set = false;
            if (q >= 0)
            {
                foreach (string kv in url.Substring(q + 1).Split('&'))
                {
                    if (kv.Length == 0) continue;
                    if (ParamName(kv) != name) { parts.Add(kv); continue; }
                    // A repeated parameter collapses into the one new value.
                    if (!set) { parts.Add(pair); set = true; }
                }
            }
            if (!set) parts.Add(pair);
            return head + "?" + string.Join("&", parts.ToArray()) + frag;
        }

        static string ParamName(string kv)
        {
            int e = kv.IndexOf('=');
            return Unescape(e >= 0 ? kv.Substring(0, e) : kv);
        }

        static string Unescape(string s)
        {
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch (UriFormatException) { return s; }
        }

        // ---------------- origins ----------------

        /// <summary>An absolute URI, or null.</summary>
        public static Uri TryUri(string s)
        {
            Uri u;
            return s != null && Uri.TryCreate(s, UriKind.Absolute, out u) ? u : null;
        }

        public static bool IsAppUri(Uri u) { return IsOrigin(u, AppHostName); }

        public static bool IsShellUri(Uri u) { return IsOrigin(u, ShellHostName); }

        /// <summary>An app page under /app/, the only documents that may call the bridge.</summary>
        public static bool IsAppDocumentUri(Uri u)
        {
            return IsAppUri(u) && u.AbsolutePath.StartsWith("/app/", StringComparison.Ordinal);
        }

        /// <summary>Any absolute http or https address.</summary>
        public static bool IsWebUri(Uri u)
        {
            return u != null && u.IsAbsoluteUri && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>An HTML document of the app origin, served with the Content-Security-Policy header.</summary>
        public static bool IsCspDocument(Uri u)
        {
            if (!IsAppUri(u)) return false;
            string p = u.AbsolutePath;
            return p.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsOrigin(Uri u, string host)
        {
            return u != null && u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeHttps &&
                string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
        }

        // ---------------- text ----------------

        /// <summary>A quoted JSON string literal, safe inside a script ("&lt;", "&gt;", "&amp;" and "'" escaped); "null" for null.</summary>
        public static string JsonString(string s)
        {
            return new JavaScriptSerializer().Serialize(s);
        }

        /// <summary>HTML-escaped text for element content and quoted attributes.</summary>
        public static string Html(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        // ---------------- the UI root ----------------

        /// <summary>Maps an app URL onto the UI root. rel is the decoded path without its leading slash;
        /// file is set whenever every step is a safe name that stays under the root.</summary>
        public static MapResult Map(Uri u, string root, out string file, out string rel)
        {
            file = null;
            rel = null;
            if (!IsAppUri(u) || string.IsNullOrEmpty(root)) return MapResult.NotFound;
            try { rel = Uri.UnescapeDataString(u.AbsolutePath).Substring(1); }
            catch (UriFormatException) { return MapResult.NotFound; }
            string[] steps = rel.Split('/');
            var segs = new List<string>();
            for (int i = 0; i < steps.Length; i++)
            {
                // Only the last step may be empty: "mods/" names a folder.
                if (steps[i].Length == 0 && i == steps.Length - 1) break;
                if (!SafePath.IsSafeSegment(steps[i])) return MapResult.NotFound;
                segs.Add(steps[i]);
            }
            try { file = SafePath.Under(root, segs.ToArray()); }
            catch (BridgeError) { return MapResult.NotFound; }
            catch (ArgumentException) { return MapResult.NotFound; }
            if (Directory.Exists(file)) return MapResult.Directory;
            // A file named with a trailing slash is not that file.
            if (File.Exists(file) && !rel.EndsWith("/", StringComparison.Ordinal)) return MapResult.Ok;
            return MapResult.NotFound;
        }
    }

    // File-level rules for serving the UI root, kept apart from AppWeb.Map so either one alone
    // still stops a bad path.
    internal static class AppFiles
    {
        const int MaxPathChars = 1024;

        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".htm", "text/html; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" }, { ".mjs", "text/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" }, { ".json", "application/json; charset=utf-8" },
            { ".map", "application/json; charset=utf-8" }, { ".txt", "text/plain; charset=utf-8" },
            { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".webp", "image/webp" },
            { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" }, { ".otf", "font/otf" }, { ".wasm", "application/wasm" },
            { ".mp4", "video/mp4" }, { ".webm", "video/webm" }, { ".mp3", "audio/mpeg" },
            { ".wav", "audio/wav" },
        };

        /// <summary>The URL path alone: no encoded separator, NUL or dot, no backslash, colon, control or
        /// wildcard character, no empty, "." or ".." step and no step ending in a dot or space.</summary>
        public static bool SafeUrlPath(Uri u)
        {
            if (u == null || !u.IsAbsoluteUri) return false;
            string raw = u.AbsolutePath;
            if (raw.Length == 0 || raw[0] != '/' || raw.Length > MaxPathChars) return false;
            string low = raw.ToLowerInvariant();
            if (low.Contains("%2f") || low.Contains("%5c") || low.Contains("%00") || low.Contains("%2e")) return false;
            string path;
            try { path = Uri.UnescapeDataString(raw); }
            catch (UriFormatException) { return false; }
            if (path.IndexOfAny(new[] { '\\', ':', '<', '>', '"', '|', '*', '?' }) >= 0 || path.Contains("//")) return false;
            foreach (char c in path) if (c < 0x20 || c == 0x7F) return false;
            foreach (string seg in path.Substring(1).Split('/'))
            {
                if (seg == "." || seg == "..") return false;
                // Windows drops trailing dots and spaces, so "a.html." would reach "a.html".
                if (seg.EndsWith(".", StringComparison.Ordinal) || seg.EndsWith(" ", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>The MIME type by extension; application/octet-stream for anything else.</summary>
        public static string ContentType(string file)
        {
            string t;
            return Types.TryGetValue(Path.GetExtension(file ?? ""), out t) ? t : "application/octet-stream";
        }
    }
}
