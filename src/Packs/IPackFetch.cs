using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// The network side of the pack store: one archive download from a byte offset.
    /// </summary>
    internal interface IPackFetch
    {
        Task<PackDownload> OpenAsync(string distPath, long from, CancellationToken ct);
    }
}
