/*
 * Records mod log entries: Append validates the level, text key and game, builds a timestamped
 * entry, emits it as a mods event, and for a signed-in user appends it to the stored modlog
 * document. The store update is a read-modify-write under a lock shared with ModLog, keeping only
 * the newest MaxItems entries. ReadItems parses the stored text leniently, so a missing or
 * malformed log starts over empty instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Mods {
    public static class ModEvents {
        public const int MaxItems = 200;
        public const string Ok = "ok";       // level enum
        public const string Info = "info";
        public const string Warn = "warn";
        public const string Error = "error";
        /// <summary>
        /// Keys must be mods.log. followed by 1 to 40 lower-case letters or underscores, e.g.
        /// mods.log.done.
        /// </summary>
        private const string TextKeyPattern = "^mods\\.log\\.[a-z_]{1,40}$";
        // The game's display-name reference.
        public static Dictionary<string, object> GameParam(string game) {
            var p = new Dictionary<string, object>(StringComparer.Ordinal);
            // game is inserted as given; only Append checks it against the game list.
            p["key"] = "game." + game + ".name";
            return p;
        }
        // Emits a 'mods' event and, for a signed-in user, appends the entry to modlog.
        public static void Append(ShellContext ctx, string game, string level,
                                  string textKey, IDictionary<string, object> parameters) {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (level != Ok && level != Info && level != Warn && level != Error)
                throw new ArgumentException("level");
            if (textKey == null || !RpcArgs.FullMatch(TextKeyPattern, textKey))
                throw new ArgumentException("textKey");
            // A null game is allowed and stored as null; any other value must appear in
            // RpcArgs.Games.
            if (game != null && Array.IndexOf(RpcArgs.Games, game) < 0)
                throw new ArgumentException("game");
            var entry = new Dictionary<string, object>(StringComparer.Ordinal);
            // Milliseconds since the Unix epoch, UTC.
            entry["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            entry["level"] = level;
            entry["game"] = game;
            entry["textKey"] = textKey;
            // Copied into a new ordinal dictionary, so later changes to the caller's dictionary
            // leave the entry alone; the values themselves are shared.
            entry["params"] = parameters == null ? null : new Dictionary<string, object>(parameters, StringComparer.Ordinal);
            var ev = new Dictionary<string, object>(StringComparer.Ordinal);
            ev["game"] = game;
            ev["entry"] = entry;
            // An emit failure is only logged; the entry is still written to modlog.
            try { ctx.Emit("mods", ev); } catch (Exception ex) { Log.Warn("mods: event not sent: {0}", ex.GetType().Name); }
            if (ctx.UserId == null) return;   // modlog is per account
            try {
                // Held across read, trim and write so two appends cannot both read the old list
                // and lose one entry.
                lock (FileLock) {
                    var items = ReadItems(ctx.Store.Read("modlog"));
                    items.Add(entry);
                    while (items.Count > MaxItems) items.RemoveAt(0); // newest MaxItems kept
                    var docOut = new Dictionary<string, object>(StringComparer.Ordinal);
                    docOut["v"] = 1;
                    docOut["items"] = items;
                    ctx.Store.Write("modlog", NewJs().Serialize(docOut));
                }
            } catch (Exception ex) { Log.Warn("mods: modlog.json not written: {0}", ex.GetType().Name); }
        }
        /// <summary>
        /// The same object as ModLog.Gate, so these writes serialize with any code locking that
        /// gate.
        /// </summary>
        private static readonly object FileLock = ModLog.Gate;
        // Accepts {"items":[...]} or a bare array; only object entries are kept.
        public static List<object> ReadItems(string json) {
            var r = new List<object>();
            // Null or empty text, parse errors and any other root shape give an empty list;
            // [1,{"a":1}] yields one item.
            if (string.IsNullOrEmpty(json)) return r;
            try {
                object root = NewJs().DeserializeObject(json);
                System.Collections.IList items = null;
                var doc = root as Dictionary<string, object>;
                if (doc != null) { object v; if (doc.TryGetValue("items", out v)) items = v as System.Collections.IList; }
                else items = root as System.Collections.IList;
                if (items != null) foreach (object o in items) {
                    if (o is Dictionary<string, object>) r.Add(o);
                }
            } catch (ArgumentException) { } catch (InvalidOperationException) { }
            if (r.Count > MaxItems) r.RemoveRange(0, r.Count - MaxItems); // keep the newest
            return r;
        }
        /// <summary>
        /// A new serializer per call, limited to 8,388,608 characters and 32 nesting levels.
        /// </summary>
        private static JavaScriptSerializer NewJs() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 }; }
    }
}
