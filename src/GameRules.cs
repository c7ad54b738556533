using System;

namespace FenviZa.Client
{
    // One game = one GameRule. Lifted from the mod side - install_game.py GAMES, SPECIAL_FOLDERS,
    // _FORBIDDEN and _IGNORE_TOP - and IT wins: when this and the bundled games.manifest.json disagree,
    // fix this and rebuild. A disagreement would find a folder the mod then refuses.
    internal sealed class RejectDir
    {
        public readonly string What;              // reason shown back to the user (never the path itself)
        public readonly string SpecialFolder;     // System.Environment.SpecialFolder name; null if a literal
        /// <summary>
        /// True rejects the folder and everything under it. False rejects only the folder itself,
        /// so its subfolders stay acceptable.
        /// </summary>
        public readonly bool Descendants;
        public RejectDir(string what, string specialFolder, bool descendants) { What = what; SpecialFolder = specialFolder; Descendants = descendants; }
        /// <summary>
        /// Enum.Parse throws on a null SpecialFolder, as with the drive_root entry, so check
        /// SpecialFolder before reading this.
        /// </summary>
        public Environment.SpecialFolder Folder
        {
            get { return (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), SpecialFolder); }
        }
    }

    internal sealed class GameRule
    {
        public string Id;
        public string UploadExt;          // file type a user is asked to pick
        public string ArtifactExt;        // what install_game.py is actually given
        public string EnableHintKey;      // i18n key shown when found=false
        public int SteamAppId;            // 0 when not on Steam
        public bool AppIdVerified;        // checked against live Steam storefront data; see RuleCheck
        public string[] FolderNames = new string[0];   // EVIDENCE of the install, not its location
        public string Locate;             // steam | documents | appdata
        public string[] SubPath;          // path under that root to the game's folder
        public string[] RequireInTop = new string[0]; // relative paths that MUST exist inside the package
        public string NameFrom;           // artifact.name | top_dir | entry_file_name
        public string NameRequiredExt = "";  // non-empty => the entry file must be this extension
        public string NameFallback;       // name used when none can be taken from the package
        public string[] Dest;             // path parts under the game's mods folder; {mod_dir} = that folder (whatever it is called), {top}/{name} interpolated
        public string[] ImportExts;       // extensions the Import modal offers; the picker is filtered to these
        public string Warning;            // shown on a successful install; null for none
        public Crit WarningWhen;          // condition under which the warning shows
        public bool ProtectedManifest;    // WH3: env.add_mod can append a second copy; refuse instead
        public bool WritesDotMod;         // Stellaris installs must also get a bare-path <name>.mod next to the folder
        public bool Creatable { get { return CreateDepth > 0; } }   // may the engine CREATE the folder when it doesn't exist?
        public string InstallKind;        // pack_file | top_dir | tmod_in_top | minecraft
        public int CreateDepth;           // 0 for a base game folder; 1,1,2 below it
        public Crit Criteria;             // every condition must hold

        // Stardew reads anything sitting in Mods except its disabled/protected list (_STARDEW_PROTECTED)
        public string[] ProtectedNames = new string[0];
    }

    internal static class GameRules
    {
        // ---- file names this tool writes, relative to the game"s mods folder --------------------
        // Lifted from install_game.py; they are the names a mod looks for and are not negotiable.
        public const string WriteProbe = ".wtm-write-test";
        /// <summary>
        /// {rand8} matches the 8 hex chars GameFs.Rand8 produces.
        /// </summary>
        public const string TempNew = ".{name}.wtm-new-{rand8}";
        public const string TempOld = ".{name}.wtm-old-{rand8}";
        public const string ManifestFile = "manifest.txt";
        public const string ManifestFieldSep = "\t";
        /// <summary>
        /// Field 0 is the text before the first tab of a line.
        /// </summary>
        public const int ManifestFieldIndex = 0;

        // ---- Stellaris .mod file ---------------------------------------------------------------
        public const string DotModDropLineRegex = @"^\s*(?:path|archive)\s*=";
        /// <summary>
        /// {top} is the package's top folder, giving e.g. path="mod/MyMod".
        /// </summary>
        public const string DotModAppendLine = "path=\"mod/{top}\"";

        public static readonly string[] SteamRegistry = new string[]
        {
            @"HKCU\Software\Valve\Steam\SteamPath",
            @"HKLM\SOFTWARE\WOW6432Node\Valve\Steam\InstallPath",
            @"HKLM\SOFTWARE\Valve\Steam\InstallPath",
        };

        // Folders never accepted as a game folder.
        public static readonly RejectDir[] RejectDirs = new RejectDir[]
        {
            new RejectDir("drive_root", null, false),
            new RejectDir(null, "Windows", true),
            new RejectDir(null, "ProgramFiles", false),
            new RejectDir(null, "ProgramFilesX86", false),
            new RejectDir(null, "UserProfile", false),
            new RejectDir(null, "Desktop", false),
            new RejectDir(null, "DesktopDirectory", false),
            new RejectDir(null, "CommonDesktopDirectory", false),
            new RejectDir(null, "Startup", true),
            new RejectDir(null, "CommonStartup", true),
            new RejectDir(null, "StartMenu", true),
            new RejectDir(null, "CommonStartMenu", true),
        };

        // Top-level package entries that are ignored.
        public static readonly string[] IgnoreTopEntries = new string[] { "__MACOSX" };

        // ---- minecraft_datapack: counted against the WORLD, not against a fixed folder ----------
        public static readonly string[] DatapackSavesDir = new string[] { "{minecraft_root}", "saves" };
        /// <summary>
        /// A world folder is recognised by a level.dat directly inside it.
        /// </summary>
        public static readonly Crit DatapackWorldCriteria = Crit.All(Crit.Has("level.dat"));
        public static readonly string[] DatapackDestDir = new string[] { "{world}", "datapacks" };
        public static readonly string[] MinecraftJavaDest = new string[] { "{mod_dir}", "{name}" };
        public static readonly string[] MinecraftDatapackDest = new string[] { "{world}", "datapacks", "{name}" };

        public const bool DatapackCreateDest = true;

        /// <summary>
        /// Static initialisers run in textual order, so All must stay below MinecraftJavaDest.
        /// Moved above it, the minecraft rule's Dest would be null.
        /// </summary>
        public static readonly GameRule[] All = Build();

        /// <summary>
        /// Ids compare case-sensitively, and an unknown id gives null.
        /// </summary>
        public static GameRule Get(string id)
        {
            foreach (var r in All) if (r.Id == id) return r;
            return null;
        }

        private static GameRule[] Build()
        {
            var list = new System.Collections.Generic.List<GameRule>();

            // ---------------------------------------------------------------- wh3
            var wh3 = new GameRule();
            wh3.Id = "wh3";
            wh3.UploadExt = ".pack";
            wh3.ArtifactExt = ".pack";
            wh3.EnableHintKey = "game.wh3.enable";
            wh3.SteamAppId = 1142710;
            wh3.AppIdVerified = true; wh3.FolderNames = new string[]{ "Total War WARHAMMER III" };
            wh3.Locate = "steam";
            wh3.SubPath = new string[] { "data" };
            wh3.CreateDepth = 0;
            // The folder must be named data and its parent must hold the executable. CreateDepth 0
            // means the engine never creates it.
            wh3.Criteria = Crit.All(Crit.DirName("data"), Crit.ParentHas("Warhammer3.exe"));
            wh3.InstallKind = "pack_file";
            wh3.NameFrom = "artifact.name";
            wh3.NameRequiredExt = ".pack";
            wh3.NameFallback = "{job8}.pack";
            wh3.Dest = new string[] { "{mod_dir}", "{name}" };
            wh3.ImportExts = new string[] { ".pack" };
            wh3.ProtectedManifest = true;
            list.Add(wh3);

            // ---------------------------------------------------------------- rimworld
            var rw = new GameRule();
            rw.Id = "rimworld";
            rw.UploadExt = ".zip";
            rw.ArtifactExt = ".zip";
            rw.EnableHintKey = "game.rimworld.enable";
            rw.SteamAppId = 294100;
            rw.AppIdVerified = true;
            rw.FolderNames = new string[] { "RimWorld" };
            rw.Locate = "steam";
            rw.SubPath = new string[] { "Mods" };
            rw.CreateDepth = 0;
            // Either the executable or Data\Core beside Mods is enough.
            rw.Criteria = Crit.All(Crit.DirName("Mods"), Crit.ParentHas("RimWorldWin64.exe", @"Data\Core"));
            rw.InstallKind = "top_dir";
            rw.RequireInTop = new string[] { @"About\About.xml" };
            rw.NameFrom = "top_dir";
            rw.Dest = new string[] { "{mod_dir}", "{top}" };
            rw.ImportExts = new string[] { ".zip" };
            list.Add(rw);

            // ---------------------------------------------------------------- stellaris
            var st = new GameRule();
            st.Id = "stellaris";
            st.UploadExt = ".zip";
            st.ArtifactExt = ".zip";
            st.EnableHintKey = "game.stellaris.enable";
            st.SteamAppId = 281990;
            st.AppIdVerified = true;
            st.FolderNames = new string[] { "Stellaris" };
            st.Locate = "documents";
            st.SubPath = new string[] { "Paradox Interactive", "Stellaris", "mod" };
            st.CreateDepth = 1;
            // The parent qualifies either by its name or by holding one of the settings files.
            st.Criteria = Crit.All(Crit.DirName("mod"),
                Crit.Any(Crit.ParentName("Stellaris"), Crit.ParentHas("settings.txt", "dlc_load.json", "pdx_settings.txt")));
            st.InstallKind = "top_dir";
            st.RequireInTop = new string[] { "descriptor.mod" };
            st.NameFrom = "top_dir";
            st.Dest = new string[] { "{mod_dir}", "{top}" };
            st.ImportExts = new string[] { ".zip" };
            st.WritesDotMod = true;
            list.Add(st);

            // ---------------------------------------------------------------- terraria
            var tr = new GameRule();
            tr.Id = "terraria";
            tr.UploadExt = ".zip";
            tr.ArtifactExt = ".zip";
            tr.EnableHintKey = "game.terraria.enable";
            tr.SteamAppId = 105600;
            tr.AppIdVerified = true;
            tr.FolderNames = new string[] { "Terraria" };
            tr.Locate = "documents";
            tr.SubPath = new string[] { "My Games", "Terraria", "tModLoader", "Mods" };
            tr.CreateDepth = 0;
            // Only names are checked here; no file has to exist beside Mods.
            tr.Criteria = Crit.All(Crit.DirName("Mods"), Crit.ParentName("tModLoader"));
            tr.InstallKind = "tmod_in_top";
            tr.NameFrom = "top_dir";
            // The top folder name plus .tmod, e.g. a top folder "Foo" gives Foo.tmod.
            tr.Dest = new string[] { "{mod_dir}", "{top}.tmod" };
            tr.ImportExts = new string[] { ".zip", ".tmod" };
            list.Add(tr);

            // ---------------------------------------------------------------- minecraft
            var mc = new GameRule();
            mc.Id = "minecraft";
            mc.UploadExt = ".zip";
            mc.ArtifactExt = ".zip";
            mc.EnableHintKey = "game.minecraft.enable";
            mc.SteamAppId = 0;                       // not on Steam; lives under %APPDATA%
            mc.AppIdVerified = false;
            mc.Locate = "appdata";
            mc.SubPath = new string[] { ".minecraft", "mods" };
            mc.CreateDepth = 1;
            // Any one of versions, config or saves beside mods is enough.
            mc.Criteria = Crit.All(Crit.DirName("mods"), Crit.ParentHas("versions", "config", "saves"));
            mc.InstallKind = "minecraft";
            mc.NameFrom = "entry_file_name";
            mc.NameRequiredExt = ".jar";
            mc.Dest = MinecraftJavaDest;
            mc.ImportExts = new string[] { ".zip", ".jar" };
            list.Add(mc);

            // ---------------------------------------------------------------- stardew
            var sd = new GameRule();
            sd.Id = "stardew";
            sd.UploadExt = ".zip";
            sd.ArtifactExt = ".zip";
            sd.EnableHintKey = "game.stardew.enable";
            sd.SteamAppId = 413150;
            sd.AppIdVerified = true;
            sd.FolderNames = new string[] { "Stardew Valley" };
            sd.Locate = "steam";
            sd.SubPath = new string[] { "Mods" };
            sd.CreateDepth = 1;
            sd.Criteria = Crit.All(Crit.DirName("Mods"), Crit.ParentHas("Stardew Valley.exe"));
            sd.Warning = "needs_smapi";
            // The warning shows only when the parent lacks every listed file. With no parent at
            // all, it stays hidden.
            sd.WarningWhen = Crit.ParentLacks("StardewModdingAPI.exe");
            sd.InstallKind = "top_dir";
            sd.NameFrom = "top_dir";
            sd.Dest = new string[] { "{mod_dir}", "{top}" };
            sd.ImportExts = new string[] { ".zip" };
            // IsProtectedName compares these case-insensitively.
            sd.ProtectedNames = new string[] { "ConsoleCommands", "SaveBackup", "ErrorHandler" };
            list.Add(sd);

            // ---------------------------------------------------------------- rusted
            var ru = new GameRule();
            ru.Id = "rusted";
            ru.UploadExt = ".zip";
            ru.ArtifactExt = ".zip";
            ru.EnableHintKey = "game.rusted.enable";
            ru.SteamAppId = 647960;
            ru.AppIdVerified = false;
            // Either folder name counts as evidence of the install.
            ru.FolderNames = new string[] { "Rusted Warfare", "Rusted Warfare - RTS" };
            ru.Locate = "steam";
            ru.SubPath = new string[] { "mods", "units" };
            ru.CreateDepth = 2;
            // units must sit in mods, and the folder above mods must hold the jar or any .exe
            // file.
            ru.Criteria = Crit.All(Crit.DirName("units"), Crit.ParentName("mods"),
                Crit.Any(Crit.GrandHas("game-lib.jar"), Crit.GrandGlob("*.exe")));
            ru.InstallKind = "top_dir";
            ru.RequireInTop = new string[] { "mod-info.txt" };
            ru.NameFrom = "top_dir";
            ru.Dest = new string[] { "{mod_dir}", "{top}" };
            ru.ImportExts = new string[] { ".zip", ".rwmod" };
            list.Add(ru);

            return list.ToArray();
        }

        /// <summary>
        /// A null rule or name is never protected.
        /// </summary>
        public static bool IsProtectedName(GameRule r, string name)
        {
            if (r == null || name == null) return false;
            foreach (var p in r.ProtectedNames) if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
