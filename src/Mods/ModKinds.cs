namespace FenviZa.Client.Mods
{
    // How a game's mod folder is listed (ModScanner.Scan).
    internal enum ListKind
    {
        RegistryOnly,   // only names a registry row rooted here lists
        DirsWith,       // folders holding the rule's marker file
        Files,          // one row per file matching the rule's glob
    }

    // What mods.delete may remove of a row the registry doesn't own.
    internal enum DeleteScope
    {
        RegistryOnly,   // nothing: only registered rows are deleted
        FirstLevelDir,  // a folder directly in the mod folder
        OwnFile,        // a file directly in the mod folder
        ModFileOnly,    // a .mod file directly in the mod folder
    }
}
