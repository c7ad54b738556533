/*
 * Declares two Steam-based preparations, for stellaris and rimworld, that add nothing to
 * GamePrepSteam beyond a fixed game id; their internal constructors also pass explicit
 * SteamPrepDeps.
 */
namespace FenviZa.Client.Packs
{
    public sealed class GamePrep_stellaris : GamePrepSteam
    {
        public GamePrep_stellaris(ShellContext ctx) : base(ctx, "stellaris") { }
        internal GamePrep_stellaris(ShellContext ctx, SteamPrepDeps deps) : base(ctx, "stellaris", deps) { }
    }

    public sealed class GamePrep_rimworld : GamePrepSteam
    {
        public GamePrep_rimworld(ShellContext ctx) : base(ctx, "rimworld") { }
        internal GamePrep_rimworld(ShellContext ctx, SteamPrepDeps deps) : base(ctx, "rimworld", deps) { }
    }
}
