/*
 * Keeps an in-memory map from job id to the absolute path a result file was written to. An
 * insertion-order list caps the map at MaxJobs by evicting the oldest entry. All access locks on
 * the map, and All hands FolderOpener a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace FenviZa.Client.Ui;
// "保存先を開く". Remembers, per jobId in THIS shell session only (no persistence),
// the absolute file path that files_* wrote to, so folder.open can reveal it later.
// Bounded to the last MaxJobs artifacts.
internal sealed class SavedLocations : ISavedLocations
{
    public const int MaxJobs = 200;
    private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly List<string> _order = new List<string>();

    public void Remember(string jobId, string filePath)
    {
        if (jobId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", jobId))
            throw new ArgumentException("jobId");
        if (string.IsNullOrEmpty(filePath) || !Path.IsPathRooted(filePath))
            throw new ArgumentException("filePath must be absolute");
        string full = Path.GetFullPath(filePath);
        lock (_map)
        {
            // Removing before re-adding moves a repeated job to the newest slot, so a 201st
            // distinct job evicts _order[0], the least recently remembered.
            _order.Remove(jobId); _order.Add(jobId);
            _map[jobId] = full;
            while (_order.Count > MaxJobs) { _map.Remove(_order[0]); _order.RemoveAt(0); }
        }
    }

    public string Get(string jobId)
    {
        if (jobId == null) return null;
        lock (_map)
        {
            string p;
            return _map.TryGetValue(jobId, out p) ? p : null;
        }
    }

    public IList<string> All()
    {
        lock (_map) return new List<string>(_map.Values);
    }
}
