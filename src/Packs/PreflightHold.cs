/*
 * Collects open file streams and component references for a pack and releases them together.
 * Dispose snapshots and clears the streams under the lock and closes them outside it. It then runs
 * the owner's callback once with this hold.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviZa.Client.Packs
{
    /// <summary>
    /// File handles held for a pack until disposed.
    /// No lock is taken while disposing the streams; disposal is
    /// idempotent.
    /// </summary>
    public sealed class PreflightHold : IDisposable
    {
        private readonly object _g = new object();
        private readonly List<FileStream> _files = new List<FileStream>();
        private readonly List<string> _refs = new List<string>();
        private Action<PreflightHold> _onDispose;
        private bool _disposed;

        internal PreflightHold(Action<PreflightHold> onDispose)
        {
            _onDispose = onDispose;
        }

        public int Handles { get { lock (_g) return _files.Count; } }
        /// <summary>
        /// Returns a copy, so later AddRef calls do not change a list already handed out.
        /// </summary>
        public IList<string> Components { get { lock (_g) return _refs.ToArray(); } }
        public bool Disposed { get { lock (_g) return _disposed; } }

        internal void Add(FileStream fs)
        {
            lock (_g)
            {
                // A stream added after disposal is closed at once instead of being kept, so none
                // outlives the hold.
                if (_disposed) { fs.Dispose(); return; }
                _files.Add(fs);
            }
        }

        internal void AddRef(string r)
        {
            lock (_g) _refs.Add(r);
        }

        public void Dispose()
        {
            List<FileStream> fs;
            Action<PreflightHold> cb;
            lock (_g)
            {
                if (_disposed) return;
                _disposed = true;
                fs = new List<FileStream>(_files);
                _files.Clear();
                cb = _onDispose;
                _onDispose = null;
            }
            foreach (FileStream f in fs)
                try { f.Dispose(); } catch { }
            if (cb != null)
                try { cb(this); } catch { }
        }
    }
}
