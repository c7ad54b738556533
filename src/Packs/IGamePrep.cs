using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// One game's data preparation (GamePrep.For finds the class by name): where the game
    /// and its prepared data live, whether that data is ready, and preparing it.
    /// </summary>
    public interface IGamePrep
    {
        string Game { get; }
        string GameRoot { get; }
        string GameDataDir { get; }
        string StagingDir { get; }
        IDictionary<string, object> GameBuild();
        Task<GamePrepState> CheckAsync(InstalledPack pack, CancellationToken ct);
        Task<GamePrepState> EnsureAsync(InstalledPack pack, IProgress<StoreProgress> progress, CancellationToken ct);
    }
}
