/*
 * Gathers what listing a game's mods needs from the shell context: a signed-in user, a valid mod
 * folder and the install registry. It then hands them to ModScanner.Scan.
 */
using System.Collections.Generic;

namespace FenviZa.Client.Mods
{
    // 列模组时用到的几件事: 登录检查、模组文件夹、登记清单
    static class ModServices
    {
        public static void RequireUser(ShellContext ctx)
        {
            if (ctx.UserId == null)
            {
                throw new BridgeError("not_signed_in", null);
            }
        }

        // 没设置或无效的目录抛 no_dir
        public static string ModDir(ShellContext ctx, string game)
        {
            var gd = ctx.Get<IGameDirs>().Get(game);
            var dir = (gd == null || !gd.Valid) ? null : ModScanner.NormDir(gd.Path);
            if (dir == null)
            {
                throw BridgeError.With("no_dir", "game", game);
            }
            return dir;
        }

        public static IList<InstallItem> Registry(ShellContext ctx)
        {
            var items = ctx.Get<IInstallRegistry>().Items();
            return items ?? new List<InstallItem>();
        }

        public static List<ModEntry> List(ShellContext ctx, string game)
        {
            // The sign-in check runs first, so a signed-out user gets not_signed_in even when no
            // folder is set.
            RequireUser(ctx);
            var dir = ModDir(ctx, game);
            return ModScanner.Scan(game, dir, Registry(ctx));
        }
    }
}
