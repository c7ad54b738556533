/*
 * Plain data classes for a parsed update index: the document with its timing fields and its lists
 * of runtime and pack entries, each pointing at an IndexFile. The three lookups on IndexDoc scan
 * their list in order with case-sensitive string equality, returning the first match or null.
 */
using System;
using System.Collections.Generic;

namespace FenviZa.Client.Packs
{
    /// The update index: its sequence number, issue and expiry times, and the runtime
    /// and pack entries it lists.
    public sealed class IndexFile
    {
        public string Path;
        public string Sha256;
        public long Size;
    }
    public sealed class IndexAuthenticode
    {
        public string File;
        public string Subject;
    }
    public sealed class RuntimeEntry
    {
        public string Name, Version, Platform, Label, FilesJsonSha256, License, MinClient;
        public string Ref { get { return Name + "@" + Version; } }
        public IndexFile File;
        public long UnpackedSize;
        public IList<IndexAuthenticode> Authenticode = new List<IndexAuthenticode>();
    }
    public sealed class PackEntry
    {
        public string Game, Version, PackRef, Label, PackJsonSha256, ValidatorRef, MinClient, State;
        public IndexFile File;
        public long UnpackedSize;
        public IList<string> Requires = new List<string>();
    }
    public sealed class IndexDoc
    {
        public long Seq;
        public DateTime IssuedAt;
        public DateTime Expires;
        public string MinClient, KeyId;
        public IList<RuntimeEntry> Runtime = new List<RuntimeEntry>();
        public IList<PackEntry> Packs = new List<PackEntry>();
        public PackEntry Current(string game)
        {
            // Only a State of exactly "current" counts. If several packs for one game carry it,
            // the earliest in the list wins.
            foreach (PackEntry p in Packs)
                if (p.Game == game && p.State == "current") return p;
            return null;
        }
        public PackEntry FindPack(string game, string version)
        {
            foreach (PackEntry p in Packs)
                if (p.Game == game && p.Version == version) return p;
            return null;
        }
        public RuntimeEntry FindRuntime(string name, string version)
        {
            foreach (RuntimeEntry r in Runtime)
                if (r.Name == name && r.Version == version) return r;
            return null;
        }
    }
}
