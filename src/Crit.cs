/*
 * Tests a folder path against a tree of conditions: AllOf and AnyOf nodes combine child Crit
 * nodes, and each leaf kind checks Values against the folder's own name, its parent's or
 * grandparent's name, or what those folders contain. GameRules builds these trees as a rule's
 * Criteria and WarningWhen. Eval recurses from the root. Leaves find their target folder with Up
 * and Leaf, which only work on the path string, and then probe the disk with Exists checks or a
 * file listing. The exceptions each probe catches count as no match. ToJson writes the same tree
 * as nested single-key dictionaries named by Key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviZa.Client
{
    // One folder test of a GameRule; composites hold children, leaves hold names.
    internal sealed class Crit
    {
        /// <summary>
        /// Kind decides whether Eval and ToJson read Children (AllOf, AnyOf) or Values (every other
        /// kind).
        /// </summary>
        public readonly CritKind Kind;
        public readonly string[] Values;
        public readonly Crit[] Children;

        private Crit(CritKind kind, string[] values, Crit[] children)
        {
            Kind = kind;
            // Null becomes an empty array so the loops need no null checks; a leaf with no values
            // therefore never matches.
            Values = values ?? new string[0];
            // With no children, AllOf evaluates true and AnyOf evaluates false, for any non-empty
            // dir.
            Children = children ?? new Crit[0];
        }

        public static Crit All(params Crit[] c) { return new Crit(CritKind.AllOf, null, c); }
        public static Crit Any(params Crit[] c) { return new Crit(CritKind.AnyOf, null, c); }
        public static Crit DirName(params string[] v) { return new Crit(CritKind.DirNameIn, v, null); }
        public static Crit ParentName(params string[] v) { return new Crit(CritKind.ParentNameIn, v, null); }
        public static Crit ParentHas(params string[] v) { return new Crit(CritKind.ParentHasAny, v, null); }
        public static Crit ParentLacks(params string[] v) { return new Crit(CritKind.ParentLacksAll, v, null); }
        public static Crit GrandHas(params string[] v) { return new Crit(CritKind.GrandparentHasAny, v, null); }
        public static Crit GrandGlob(params string[] v) { return new Crit(CritKind.GrandparentHasGlob, v, null); }
        public static Crit Has(params string[] v) { return new Crit(CritKind.HasAny, v, null); }

        public string Key
        {
            get
            {
                // HasAny falls to the default branch, so any kind not listed serialises as
                // "has_any".
                switch (Kind)
                {
                    case CritKind.AllOf: return "all_of";
                    case CritKind.AnyOf: return "any_of";
                    case CritKind.DirNameIn: return "dir_name_in";
                    case CritKind.ParentNameIn: return "parent_name_in";
                    case CritKind.ParentHasAny: return "parent_has_any";
                    case CritKind.ParentLacksAll: return "parent_lacks_all";
                    case CritKind.GrandparentHasAny: return "grandparent_has_any";
                    case CritKind.GrandparentHasGlob: return "grandparent_has_glob";
                    default: return "has_any";
                }
            }
        }

        /// <summary>
        /// Crit.All(Crit.DirName("data")) becomes {"all_of": [{"dir_name_in": ["data"]}]};
        /// composites nest their children's dictionaries, leaves list their raw strings.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            var items = new List<object>();
            if (Kind == CritKind.AllOf || Kind == CritKind.AnyOf)
            {
                foreach (var c in Children) items.Add(c.ToJson());
            }
            else
            {
                foreach (var v in Values) items.Add(v);
            }
            d[Key] = items;
            return d;
        }

        public bool Eval(string dir)
        {
            // Checked before the switch, so an empty path fails even an AllOf with no children.
            if (string.IsNullOrEmpty(dir)) return false;
            switch (Kind)
            {
                case CritKind.AllOf:
                    // Stops at the first failing child, so later children's disk probes are
                    // skipped.
                    foreach (var c in Children) if (!c.Eval(dir)) return false;
                    return true;
                case CritKind.AnyOf:
                    foreach (var c in Children) if (c.Eval(dir)) return true;
                    return false;
                case CritKind.DirNameIn:
                    return NameIn(Leaf(dir));
                case CritKind.ParentNameIn:
                    // Up returns null for a folder with no parent; Leaf(null) is null and NameIn
                    // rejects it.
                    return NameIn(Leaf(Up(dir, 1)));
                case CritKind.ParentHasAny:
                    return HasAnyIn(Up(dir, 1));
                case CritKind.ParentLacksAll:
                    var parent = Up(dir, 1);
                    // The null check matters: HasAnyIn(null) is false, so without it a folder with
                    // no parent, such as a drive root, would pass "lacks all".
                    return parent != null && !HasAnyIn(parent);
                case CritKind.GrandparentHasAny:
                    return HasAnyIn(Up(dir, 2));
                case CritKind.GrandparentHasGlob:
                    return GlobIn(Up(dir, 2));
                default:
                    // HasAny probes dir itself, not its parent.
                    return HasAnyIn(dir);
            }
        }

        private bool NameIn(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Whole-name match, ignoring case: "Mods" matches "mods" but not "Mods2".
            foreach (var v in Values) if (string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private bool HasAnyIn(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            foreach (var v in Values)
            {
                try
                {
                    // A value may be a relative subpath such as "Data\Core", checked below dir.
                    var p = Path.Combine(dir, v);
                    // A file or a folder of that name both count.
                    if (File.Exists(p) || Directory.Exists(p)) return true;
                }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
                catch (PathTooLongException) { }
            }
            return false;
        }

        // Only "*suffix" patterns are wildcards; anything else is matched as a plain file name.
        private bool GlobIn(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                // Only files directly in dir are listed; subfolders and their files are not looked
                // at.
                if (!Directory.Exists(dir)) return false;
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    var name = Path.GetFileName(f);
                    foreach (var v in Values)
                    {
                        // "*.exe" qualifies as a suffix pattern; "a*b", "*x*" or "?.exe" fall
                        // through to the literal name comparison.
                        if (v.StartsWith("*", StringComparison.Ordinal) && v.IndexOf('*', 1) < 0 && v.IndexOf('?') < 0)
                        {
                            var suffix = v.Substring(1);
                            // The name must be longer than the suffix: "game.exe" matches "*.exe",
                            // a file named just ".exe" does not.
                            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
                            continue;
                        }
                        if (string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return false;
        }

        public static string Leaf(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            // Only backslash is a separator here. "C:\Games\data\" trims to "C:\Games\data" and
            // yields "data"; a string with no backslash is returned whole.
            var t = dir.TrimEnd('\\');
            var i = t.LastIndexOf('\\');
            return i < 0 ? t : t.Substring(i + 1);
        }

        public static string Up(string dir, int n)
        {
            var p = dir;
            for (int i = 0; i < n && p != null; i++)
            {
                try { p = Path.GetDirectoryName(p); }
                catch (ArgumentException) { return null; }
                catch (PathTooLongException) { return null; }
                // Reaching the top, for example one step up from "C:\", yields null, so callers
                // fail instead of testing the wrong folder.
                if (string.IsNullOrEmpty(p)) return null;
            }
            return p;
        }
    }
}
