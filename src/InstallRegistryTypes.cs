using System.Collections.Generic;

namespace FenviZa.Client {
    /// <summary>The record of every mod this client installed (InstallRegistry).</summary>
    public interface IInstallRegistry {
        IList<InstallItem> Items();
    }

    /// <summary>One install as others see it; InstalledAt is the stored UTC text, Entries the rels under Root.</summary>
    public sealed class InstallItem {
        public string Id, Game, Source, JobId, Name, Root, InstalledAt;
        public List<string> Entries;
    }
}
