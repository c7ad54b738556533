using System.Collections.Generic;

namespace FenviZa.Client
{
    // One game's mod folder as the shell sees it right now: where it is, how it was found,
    // and whether it still holds the game and takes a write.
    internal sealed class GameDir
    {
        public string Game;
        public string Path;       // null when nothing is stored for the game
        public bool Detected;
        public bool Manual;
        public bool Valid;
        public bool Writable;
    }

    // The game folders other modules read; GamesModule provides GameDirs under this name.
    internal interface IGameDirs
    {
        GameDir Get(string game);
        IList<GameDir> All();
    }
}
