/*
 * Holds the client's remembered window bounds, language, last page and last root, loaded from and
 * saved to a JSON file. Load never throws: it starts from a blank instance, copies in only the
 * values that pass their checks, and logs any read or parse error, returning whatever was filled
 * so far. Save rebuilds the whole object with a version of 1 and a UTC timestamp, writes it
 * through AtomicFile, and likewise logs rather than throws. The two static helpers turn the
 * serializer's loose dictionary values into lookups and ints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FenviZa.Client
{
    // Everything the client remembers between runs lives in ONE file:
    //   %APPDATA%\FenviZa\client.json
    //
    // It carries no secret. Every key here is per-user and may be lost at any
    // moment; corrupt or missing values fall back to defaults.
    internal sealed class Settings
    {
        public int X, Y, W, H;   // window bounds
        public int Dpi;          // dpi at save time; 0 = unknown
        public bool HasBounds;
        public bool Maximized;
        public string Lang;      // "en" | "zh" | "ru" | null
        public string LastPage;
        public string LastRoot;  // (may be null)

        // The default location.
        public static string DefaultPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "FenviZa", "client.json");
        }

        /// <summary>
        /// Set only by Load. A Settings loaded with a null or empty path has nothing here, and Save
        /// then does nothing.
        /// </summary>
        string _path;
        public string PathOnDisk { get { return _path; } }

        public static Settings Load(string path)
        {
            var s = new Settings { _path = path };
            try
            {
                if (!File.Exists(path)) return s;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                var ser = new JavaScriptSerializer();
                var root = ser.DeserializeObject(raw) as Dictionary<string, object>;
                if (root == null) return s;

                var win = Get(root, "window") as Dictionary<string, object>;
                int x, y, w, h, dpi;
                if (win != null)
                {
                    // A window we could not actually use is worse than none:
                    // check the numbers.
                    if (TryInt(Get(win, "x"), out x) && TryInt(Get(win, "y"), out y)
                        && TryInt(Get(win, "width"), out w) && TryInt(Get(win, "height"), out h)
                        && w > 100 && h > 100)
                    {
                        s.X = x; s.Y = y; s.W = w; s.H = h; s.HasBounds = true;
                    }
                    // Read even when the bounds were rejected. Example: dpi 144 stays 144, while
                    // dpi 40 or a missing dpi becomes 96. With no window object at all, Dpi stays
                    // 0.
                    s.Dpi = TryInt(Get(win, "dpi"), out dpi) && dpi >= 48 ? dpi : 96;
                    object max = Get(win, "maximized");
                    // Only a JSON true counts. A string "true" or the number 1 leaves it false.
                    s.Maximized = max is bool && (bool)max;
                }

                string lang = Get(root, "lang") as string;
                if (lang == "zh" || lang == "en" || lang == "ru") s.Lang = lang;

                // Unlike lang, these are taken as any string without checking.
                s.LastPage = Get(root, "lastPage") as string;
                s.LastRoot = Get(root, "lastRoot") as string;
            }
            catch (Exception ex)
            {
                Log.Write("settings: could not read {0}: {1}", path, ex.Message);
            }
            return s;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var root = new Dictionary<string, object>();
                root["version"] = 1;
                // Maximized and Dpi are only written alongside bounds, so without HasBounds they
                // are lost across a save.
                if (HasBounds)
                {
                    var win = new Dictionary<string, object>();
                    win["x"] = X; win["y"] = Y; win["width"] = W; win["height"] = H;
                    win["dpi"] = Dpi <= 0 ? 96 : Dpi;
                    win["maximized"] = Maximized;
                    root["window"] = win;
                }
                if (Lang != null) root["lang"] = Lang;
                if (LastPage != null) root["lastPage"] = LastPage;
                if (LastRoot != null) root["lastRoot"] = LastRoot;
                root["savedAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                string json = new JavaScriptSerializer().Serialize(root);
                AtomicFile.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                Log.Write("settings: could not save {0}: {1}", _path, ex.Message);
            }
        }

        /// <summary>
        /// A missing key and a missing dictionary both read as null.
        /// </summary>
        static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        static bool TryInt(object o, out int v)
        {
            v = 0;
            if (o == null) return false;
            // Accepts ints, longs, decimals and numeric strings. A value outside the int range or
            // a non-numeric string makes the conversion throw, which is reported as false with v
            // left at 0.
            try { v = Convert.ToInt32(o, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }
    }
}
