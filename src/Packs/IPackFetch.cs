using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// The network side of the pack store: the signed index (status and body) and one
    /// archive download from a byte offset.
    /// </summary>
    internal interface IPackFetch
    {
        Task<KeyValuePair<int, byte[]>> IndexAsync(CancellationToken ct);
        Task<PackDownload> OpenAsync(string distPath, long from, CancellationToken ct);
    }
}
