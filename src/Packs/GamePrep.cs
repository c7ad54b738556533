using System;
using System.Collections.Generic;
using System.Reflection;

namespace FenviZa.Client.Packs
{
    // Game-neutral game preparation dispatch.
    //
    // A per-game IGamePrep class is OPTIONAL: some games need game-specific
    // preparation, most do not and run no class. Presence is decided by the
    // type name built from the requested game –
    //
    //     typeof(GamePrep).Assembly.GetType("FenviZa.Client.Packs.GamePrep_" + game)
    //
    // and only games listed in RpcArgs.Games are looked up at all.
    public static class GamePrep
    {
        public const string TypePrefix = "FenviZa.Client.Packs.GamePrep_";

        static readonly object Gate = new object();
        static readonly Dictionary<string, IGamePrep> Cache = new Dictionary<string, IGamePrep>(StringComparer.Ordinal);

        // game -> preparation. Null means "this game runs no class" – NOT an
        // error.
        public static IGamePrep For(string game, ShellContext ctx)
        {
            // A game outside RpcArgs.Games, or null, returns null before any reflection, so the
            // caller's string can never name an arbitrary type. Such a result is not cached.
            if (game == null || Array.IndexOf(RpcArgs.Games, game) < 0) return null;
            // Lookup and construction both run under the lock, so each game gets at most one
            // instance. A slow constructor blocks lookups for every game.
            lock (Gate)
            {
                IGamePrep p;
                if (Cache.TryGetValue(game, out p)) return p;
                p = Create(game, ctx, out bool cache);
                // Every outcome is cached except a throwing constructor, including null for "no
                // class" or "unusable class". The reflection then runs once per game.
                if (cache) Cache[game] = p;
                return p;
            }
        }

        // Reports why a found type is not usable.
        static IGamePrep Create(string game, ShellContext ctx, out bool cache)
        {
            cache = true;
            var asm = typeof(GamePrep).Assembly;
            // The type name must match exactly in case, and a missing type yields null instead of
            // throwing.
            Type t = asm.GetType(TypePrefix + game, false, false);
            if (t == null) return null;                   // no prep class: runs nothing
            if (!t.IsClass || t.IsAbstract || t.IsGenericTypeDefinition || !typeof(IGamePrep).IsAssignableFrom(t))
            {
                Log.Warn("packs: {0} does not implement IGamePrep; ignored", t.Name);
                return null;
            }
            ConstructorInfo ci = t.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(ShellContext) }, null);
            if (ci == null) { Log.Warn("packs: {0} has no public constructor (ShellContext); ignored", t.Name); return null; }
            object o;
            try { o = ci.Invoke(new object[] { ctx }); }
            catch (TargetInvocationException tie)
            {
                // InnerException can be null, so the wrapper itself is reported then.
                Exception inner = tie.InnerException ?? tie;
                Log.Error("packs: {0} could not be created: {1}: {2}", t.Name, inner.GetType().Name, inner.Message);
                cache = false;   // do not cache: a later call tries again
                return null;
            }
            // The instance must report exactly the game it was found by; for example, GamePrep_x
            // must have Game "x".
            if (!(o is IGamePrep p) || !string.Equals(p.Game, game, StringComparison.Ordinal))
            {
                Log.Warn("packs: {0}.Game does not match its name; ignored", t.Name);
                return null;
            }
            return p;
        }
    }
}
