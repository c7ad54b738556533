using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client
{
    // What one install put in place: the first target's full path, the mod's name, and the
    // rule's warnings for it (never null, so the installer can add to it right away).
    internal sealed class InstallResult
    {
        public string Path;
        public string Name;
        public List<string> Warnings = new List<string>();
    }

    // The installer other modules reach; GamesModule provides Installer under this name.
    internal interface IInstaller
    {
        Task<InstallResult> InstallFile(string game, string filePath, bool mayAsk, CancellationToken ct);
        Task<int> Remove(string installId, bool mayAsk, CancellationToken ct);
    }
}
