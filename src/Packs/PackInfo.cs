using System.Collections.Generic;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// One game's pack as the page sees it (packs.list, packs.ensure, the "packs" event).
    /// </summary>
    public sealed class PackInfo : RuntimeInfo
    {
        /// <summary>Every reason a pack can be bad or unavailable for: the store's own and the
        /// game preparation's.</summary>
        public static new readonly string[] Whys = new[]
        {
            "outdated", "not_offered", "sig", "missing", "hash", "unzip", "download", "bad_runtime",
            "health", "prepare", "game_missing", "game_updating", "game_files", "game_version", "game_changed"
        };
        /// <summary>The preparation stages shown while the state is "preparing".</summary>
        public static readonly string[] Stages = new[] { "locate", "verify", "extract", "derive" };

        public string Game;
        public string Stage;

        public override Dictionary<string, object> ToBridge()
        {
            var d = base.ToBridge();
            d["game"] = Game;
            d["stage"] = Stage;
            return d;
        }
    }
}
