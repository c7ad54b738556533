/*
 * Lets the web side pick files and folders without receiving raw filesystem paths. Each pick or
 * drop yields opaque tokens registered in the context's handle table, together with a clipped name
 * and size, or a display path. Init must run before Register, because the handlers read the
 * context it stores; Init also shares the drop handler and saved locations through that context.
 * FileDialogs shows the native dialogs on the owner form's UI thread, or on a temporary STA thread
 * when no usable form exists, and turns any non-bridge failure into io_error. A dialog dismissed
 * without a choice surfaces as the "cancelled" bridge error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using FenviZa.Client.Mods;

namespace FenviZa.Client.Ui
{
    /// <summary>File and folder pickers exposed over the bridge. Dialogs never hand over a raw path -
    /// the handle table owns where the bytes live.</summary>
    internal sealed class DialogsModule : IBridgeModule
    {
        /// <summary>Most files one import pick or drop can return.</summary>
        public const int MaxPicked = 20;
        /// <summary>Longest display path handed to JS. The table keeps the real one.</summary>
        public const int MaxDisplay = 520;
        /// <summary>Longest file name handed to JS.</summary>
        public const int MaxName = 260;

        /// <summary>
        /// Both are set in Init and read by the registered handlers each time they run.
        /// </summary>
        private ShellContext _ctx;
        private SavedLocations _saved;

        public void Init(ShellContext ctx)
        {
            _ctx = ctx;
            _saved = new SavedLocations();
            // Drops arrive through this provider rather than a bridge RPC, yet produce the same
            // handle shape as files.pick.
            ctx.Provide<IDropHandler>(new DropHandler(ctx));
            ctx.Provide<ISavedLocations>(_saved);
        }

        public void Register(IBridge bridge)
        {
            bridge.Register("files.pick", new RpcHandler((RpcArgs a, CancellationToken ct) =>
            {
                string purpose = a.OneOf("purpose", "upload", "import");
                string game = a.Game("game");
                a.NoExtra();
                // The dialog runs synchronously inside the handler. The returned task is already
                // complete, so the call blocks until the dialog closes.
                return System.Threading.Tasks.Task.FromResult(PickFiles(purpose, game));
            }));

            bridge.Register("folder.pick", new RpcHandler((RpcArgs a, CancellationToken ct) =>
            {
                // The purpose value is discarded; folder picks have a single mode.
                a.OneOf("purpose", "gameDir");
                string game = a.Game("game");
                a.NoExtra();
                return System.Threading.Tasks.Task.FromResult(PickFolder(game));
            }));

            // A fresh opener is built for each call, sharing the one saved-locations instance
            // created in Init.
            bridge.Register("folder.open", new RpcHandler((RpcArgs a, CancellationToken ct) =>
                System.Threading.Tasks.Task.FromResult(new FolderOpener(_ctx, _saved).Run(a))));
        }

        // ---------------------------------------------------------------- own dialog RPCs

        private object PickFiles(string purpose, string game)
        {
            ModRule rule = ModRules.For(game);
            bool import = purpose == "import";
            // An upload offers the game's single upload extension and keeps one file. An import
            // offers every import extension, with multiselect.
            string[] exts = import ? rule.ImportExts : new[] { rule.UploadExt };
            IList<string> paths = FileDialogs.PickFiles(_ctx, purpose, game, exts, import);
            if (paths == null || paths.Count == 0) throw new BridgeError("cancelled");

            int max = import ? MaxPicked : 1;
            // Extra picks are logged and dropped rather than refused; Handles stops at max.
            if (paths.Count > max) Log.Warn("files.pick: {0} file(s) chosen, the first {1} kept",
                paths.Count, max);
            List<object> handles = Handles(_ctx, paths, max);
            // Every chosen entry may have been skipped (vanished, unreadable or unnamed), and that
            // case is treated like a cancel.
            if (handles.Count == 0) throw new BridgeError("cancelled");
            return handles;
        }

        /// <summary>Shared by <c>files.pick</c> and <c>drop.handle</c>: one handle per existing file,
        /// at most <paramref name="max"/>.</summary>
        public static List<object> Handles(ShellContext ctx, IList<string> paths, int max)
        {
            List<object> handles = new List<object>();
            foreach (string raw in paths)
            {
                // The cap is checked before each entry and skipped entries do not count. With max
                // 1, the first usable path wins even if earlier ones were skipped.
                if (handles.Count >= max) break;
                // Relative paths are dropped.
                if (string.IsNullOrEmpty(raw) || !Path.IsPathRooted(raw)) continue;    // UNC accepted
                FileInfo fi;
                try { fi = new FileInfo(raw); if (!fi.Exists) continue; }
                catch (Exception ex)
                {
                    // Only these path and access errors skip an entry; any other exception
                    // propagates to the caller.
                    if (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException
                        || ex is NotSupportedException || ex is SecurityException) continue;
                    throw;
                }
                // A name left empty after clipping against MaxName is skipped rather than sent.
                string name = ModText.Clip(fi.Name, MaxName);
                if (string.IsNullOrEmpty(name)) continue;
                Dictionary<string, object> h = new Dictionary<string, object>(StringComparer.Ordinal);
                // The full path stays in the handle table under kind file, and only the token goes
                // back.
                h["token"] = ctx.Handles.Register(fi.FullName, "file");
                h["name"] = name;
                h["size"] = fi.Length;                            // int64 as an integer, never a quoted string
                handles.Add(h);
            }
            return handles;
        }

        private object PickFolder(string game)
        {
            // The dialog opens at the game's current folder, or its nearest existing ancestor.
            string initial = null;
            try
            {
                IGameDirs games = _ctx.Get<IGameDirs>();
                GameDir gd = games.Get(game);
                // A stored folder that was deleted opens the dialog at its closest surviving
                // parent. With no stored folder, initial stays null.
                initial = NearestExisting(gd == null ? null : gd.Path);
            }
            catch (BridgeError) { /* no game resolver / no folder yet - dialog opens anywhere */ }

            string picked = FileDialogs.PickFolder(_ctx, game, initial);
            if (string.IsNullOrEmpty(picked)) throw new BridgeError("cancelled");
            // A picked path that NormDir rejects is reported as cancelled rather than as an error.
            string full = ModScanner.NormDir(picked);
            // Re-verified independent of the dialog.
            if (full == null || !Directory.Exists(full)) throw new BridgeError("cancelled");
            Dictionary<string, object> h = new Dictionary<string, object>(StringComparer.Ordinal);
            // The path is registered as kind folder, and JS receives only the token and the
            // display string.
            h["token"] = _ctx.Handles.Register(full, "folder");
            h["display"] = Display(full);
            return h;
        }

        /// <summary>Nearest existing ancestor downward; capped so a pathological chain ends.</summary>
        private static string NearestExisting(string p)
        {
            string cur = ModScanner.NormDir(p);
            // Walks up one parent per hop. For example, a missing C:\Games\X\Mods tries
            // C:\Games\X, then C:\Games. It stops at a root, where GetDirectoryName gives null, or
            // after 64 hops.
            for (int hops = 0; cur != null && hops < 64; hops++)
            {
                if (Directory.Exists(cur)) return cur;
                string up = Path.GetDirectoryName(cur);
                if (string.IsNullOrEmpty(up) || string.Equals(up, cur, StringComparison.OrdinalIgnoreCase))
                    break;
                cur = up;
            }
            return null;
        }

        /// <summary>What is drawn, never what is used downstream. Long paths keep their tail.</summary>
        public static string Display(string full)
        {
            if (full.Length <= MaxDisplay) return full;
            // One ellipsis plus the last MaxDisplay-1 characters keeps the result exactly
            // MaxDisplay long. A 600-character path becomes the ellipsis followed by its final 519
            // characters.
            return "…" + full.Substring(full.Length - (MaxDisplay - 1));
        }
    }

    /// <summary>The foreign-drop path: the client's drop sink calls in with the native paths, which
    /// become handles the same way files.pick makes them.</summary>
    internal sealed class DropHandler : IDropHandler
    {
        private readonly ShellContext _ctx;

        public DropHandler(ShellContext ctx)
        {
            _ctx = ctx;
        }

        public object OnDrop(IList<string> paths)
        {
            // files.pick's shape cap, so a drop can never mint a handle batch files.pick refuses.
            if (paths == null || paths.Count == 0 || paths.Count > DialogsModule.MaxPicked)
                throw BridgeError.BadArgs("files");
            List<object> handles = DialogsModule.Handles(_ctx, paths, DialogsModule.MaxPicked);
            if (handles.Count == 0) throw BridgeError.BadArgs("files");
            return handles;
        }
    }

    /// <summary>The two native dialogs, on the main window's UI thread with the main window as owner,
    /// or on a dedicated STA thread when there is no usable main window.</summary>
    internal static partial class FileDialogs
    {
        // FOS_* bits, ShObjIdl.h.
        private const uint FOS_NOCHANGEDIR = 0x00000008;
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const uint FOS_DONTADDTORECENT = 0x02000000;
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        private const int HR_CANCELLED = unchecked((int)0x800704C7);   // HRESULT_FROM_WIN32(ERROR_CANCELLED)
        /// <summary>The full requested folder-dialog mode set.</summary>
        public const uint FolderOptions = FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST
            | FOS_DONTADDTORECENT | FOS_NOCHANGEDIR;

        /// <summary>
        /// Written by the self-test thread and read by its caller, both under the type lock.
        /// </summary>
        private static uint _selfTestOptions;

        /// <summary>ShlObj.h: <c>HRESULT SHCreateItemFromParsingName(PCWSTR pszPath, IBindCtx*, REFIID,
        /// void**)</c>.</summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid, out IShellItem ppv);

        /// <summary>
        /// Receives the owner form, or null when the dialog runs on the fallback STA thread.
        /// </summary>
        private delegate T OwnerFunc<T>(IWin32Window owner);

        // ------------------------------------------------------------------ public surface

        public static IList<string> PickFiles(ShellContext ctx, string purpose, string game,
            string[] exts, bool multi)
        {
            string lang = ctx.Lang;
            string pattern = Patterns(exts);
            // Strings are chosen before switching threads. "zh" and "ru" pick their text, and any
            // other language gets English.
            string label = T(lang, "MOD 文件", "Mod files", "Файлы модов");
            string title = purpose == "upload"
                ? T(lang, "选择要上传的文件", "Choose the file to upload", "Выберите файл для загрузки")
                : T(lang, "选择要导入的 mod 文件", "Choose mod files to add", "Выберите файлы модов");

            return OnUiThread(ctx, delegate (IWin32Window owner)
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = title;
                    // Builds a single filter entry, for example "Mod files (*.a;*.b)|*.a;*.b".
                    dlg.Filter = label + " (" + pattern + ")|" + pattern;
                    dlg.Multiselect = multi;
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    dlg.DereferenceLinks = true;
                    // Puts the process working directory back after the dialog closes.
                    dlg.RestoreDirectory = true;
                    dlg.AutoUpgradeEnabled = true;          // new Explorer shell dialog (Vista+)
                    dlg.ValidateNames = true;
                    DialogResult r = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
                    if (r != DialogResult.OK) return null;
                    // In single-select mode FileName is wrapped, so callers always get a list.
                    return new List<string>((multi ? dlg.FileNames : new[] { dlg.FileName }));
                }
            });
        }

        /// <summary>Turns the extension list into the dialog's filter pattern ("*.a;*.b").</summary>
        private static string Patterns(string[] exts)
        {
            List<string> parts = new List<string>();
            foreach (string e in exts) parts.Add("*" + e);
            return string.Join(";", parts.ToArray());
        }

        public static string PickFolder(ShellContext ctx, string game, string initial)
        {
            string title = T(ctx.Lang, "选择 mod 目录", "Choose the mods folder", "Выберите папку модов");
            return OnUiThread(ctx, delegate (IWin32Window owner)
            {
                // The owner handle is read inside the callback, on the dialog thread. No owner
                // means IntPtr.Zero, which gives an unowned dialog.
                return ShowFolderDialog(owner == null ? IntPtr.Zero : owner.Handle, title, initial);
            });
        }

        // ---------------------------------------------------- IFileOpenDialog, checked OpenFileDialog

        /// <summary>The Vista common folder picker. Flags are added to whatever defaults the dialog
        /// reports.</summary>
        private static string ShowFolderDialog(IntPtr owner, string title, string initial)
        {
            // Each call creates its own COM dialog on the thread OnUiThread chose, and releases it
            // in the finally.
            IFileDialog dlg = (IFileDialog)new FileOpenDialogCoClass();
            try
            {
                uint opts;
                dlg.GetOptions(out opts);
                // OR-ing keeps the bits the dialog reports by default and adds the folder-mode
                // bits.
                dlg.SetOptions(opts | FolderOptions);
                dlg.SetTitle(title);
                // An initial folder that is gone, or that cannot become a shell item, is ignored,
                // and the dialog opens at its own default.
                if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                {
                    IShellItem item = ItemFromPath(initial);
                    if (item != null)
                    {
                        dlg.SetFolder(item);
                        Marshal.ReleaseComObject(item);
                    }
                }
                int hr = dlg.Show(owner);
                // Show is PreserveSig, so a cancel comes back as this HRESULT instead of an
                // exception. It maps to null, and any other nonzero result maps to io_error.
                if (hr == HR_CANCELLED) return null;
                if (hr != 0) throw new BridgeError("io_error");
                IShellItem result;
                // GetResult is not PreserveSig, so a failing HRESULT throws here, and Wrap later
                // turns it into io_error.
                dlg.GetResult(out result);
                try
                {
                    string picked = PathOf(result);
                    // Defense in depth behind FOS_FORCEFILESYSTEM: the result must be a real directory.
                    if (string.IsNullOrEmpty(picked) || !Path.IsPathRooted(picked)
                        || !Directory.Exists(picked)) throw new BridgeError("io_error");
                    return picked;
                }
                finally { Marshal.ReleaseComObject(result); }
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        /// <summary>Builds the folder dialog without showing it and reads back its options and folder,
        /// on a dedicated STA thread.</summary>
        public static string SelfTestFolderDialog(string folder, out uint optionsReadBack)
        {
            // Stays 0 when the thread times out.
            optionsReadBack = 0;
            string back = null;
            Thread t = new Thread(delegate ()
            {
                IFileDialog dlg = (IFileDialog)new FileOpenDialogCoClass();
                try
                {
                    uint opts;
                    dlg.GetOptions(out opts);
                    dlg.SetOptions(opts | FolderOptions);
                    uint readBack;
                    // Reading the options back after SetOptions shows which of the requested bits
                    // the dialog actually kept.
                    dlg.GetOptions(out readBack);
                    dlg.SetTitle("self-test");
                    IShellItem item = ItemFromPath(folder);
                    if (item != null)
                    {
                        dlg.SetFolder(item);
                        Marshal.ReleaseComObject(item);
                        IShellItem back2;
                        dlg.GetFolder(out back2);
                        back = PathOf(back2);
                        Marshal.ReleaseComObject(back2);
                    }
                    // The type lock pairs with the read after Join, so the caller sees the value
                    // the worker stored.
                    lock (typeof(FileDialogs)) _selfTestOptions = readBack;
                }
                finally { Marshal.ReleaseComObject(dlg); }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // A hang returns null with options 0. A folder that could not be parsed also returns
            // null, but with the options filled in.
            if (!t.Join(15000)) return null;                // hang as a distinct failure
            lock (typeof(FileDialogs)) optionsReadBack = _selfTestOptions;
            return back;
        }

        private static IShellItem ItemFromPath(string path)
        {
            // The IID comes from the Guid attribute on the ComImport interface.
            Guid iid = typeof(IShellItem).GUID;
            IShellItem item;
            int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item);
            // Any failing HRESULT yields null instead of throwing, and both callers then skip
            // SetFolder.
            if (hr != 0) return null;
            return item;
        }

        private static string PathOf(IShellItem item)
        {
            IntPtr p;
            // The string is allocated with CoTaskMem; it is copied into a managed string and then
            // freed on every path.
            item.GetDisplayName(SIGDN_FILESYSPATH, out p);
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        // ------------------------------------------------------------------- folder.open spawn

        /// <summary>explorer.exe under the Windows directory.</summary>
        public static string ExplorerPath
        {
            get
            {
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Used when the special-folder lookup comes back empty.
                if (string.IsNullOrEmpty(win)) win = @"C:\Windows";
                return Path.Combine(win, "explorer.exe");
            }
        }

        /// <summary>One Explorer view, fire and forget: <c>explorer.exe "path"</c>, or
        /// <c>explorer.exe /select,"path"</c> for a file. Paths holding a quote are refused, and trailing
        /// backslashes are stripped so none can escape the closing quote.</summary>
        public static void OpenInExplorer(string path, bool select)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('"') >= 0)
                throw new BridgeError("forbidden_path");
            string arg = path;
            // Stops at three characters, so a drive root such as C:\ keeps its backslash.
            // D:\Mods\\ becomes D:\Mods.
            while (arg.Length > 3 && arg.EndsWith("\\", StringComparison.Ordinal))
                arg = arg.Substring(0, arg.Length - 1);
            string args = select ? "/select,\"" + arg + "\"" : "\"" + arg + "\"";
            string explorer = ExplorerPath;
            ProcessStartInfo psi = new ProcessStartInfo(explorer, args);
            // Explorer starts directly from its full path with the Windows directory as working
            // folder. Its exit is not awaited, and the Process object is disposed at once.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(explorer);
            try { using (Process.Start(psi)) { } }
            catch (Win32Exception ex)
            {
                // Only the native error code is logged, never the path.
                Log.Warn("folder.open: explorer could not start: {0}", ex.NativeErrorCode);
                throw new BridgeError("io_error");
            }
        }

        // --------------------------------------------------------------- UI-thread marshalling

        private static T OnUiThread<T>(ShellContext ctx, OwnerFunc<T> f)
        {
            Form owner = ctx.Owner;
            // Invoke needs a live handle, so a disposed form or one without a handle falls through
            // to the STA thread.
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
            {
                T result = default(T);
                Exception error = null;
                MethodInvoker m = delegate ()
                {
                    // Exceptions are captured in the closure and rethrown on the calling thread
                    // through Wrap.
                    try { result = f(owner); }
                    catch (Exception ex) { error = ex; }
                };
                // Invoke blocks until the UI thread has run the dialog. Already on that thread,
                // the dialog runs inline.
                if (owner.InvokeRequired) owner.Invoke(m);
                else m();
                if (error != null) throw Wrap(error);
                return result;
            }
            // No usable main window: dedicated STA thread, no owner.
            T r = default(T);
            Exception e2 = null;
            Thread t = new Thread(delegate () { try { r = f(null); } catch (Exception ex) { e2 = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // This Join has no timeout, so the caller waits for as long as the dialog stays open.
            t.Join();
            if (e2 != null) throw Wrap(e2);
            return r;
        }

        private static Exception Wrap(Exception ex)
        {
            // Bridge errors such as cancelled pass through unchanged. Anything else logs only its
            // type name and becomes io_error.
            if (ex is BridgeError) return ex;
            Log.Warn("dialog failed: {0}", ex.GetType().Name);
            return new BridgeError("io_error");
        }

        private static string T(string lang, string zh, string en, string ru)
        {
            return lang == "zh" ? zh : (lang == "ru" ? ru : en);
        }

        // ----------------------------------------------------- IFileDialog / IShellItem (ShlObj.h)

        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog  // slot order = the header's vtable
        {
            /// <summary>
            /// Declarations must stay in vtable order. Unused methods still hold their slots, and
            /// removing or moving one would shift every later call.
            /// </summary>
            [PreserveSig] int Show(IntPtr parent);                  // 0/HRESULT_CANCELLED/HRESULT_FROM_WIN32
            void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(uint fos);
            void GetOptions(out uint pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName(out IntPtr pszName);                  // LPWSTR into COM memory
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
         Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        private interface IShellItem
        {
            /// <summary>
            /// Only GetDisplayName is called here; the other members keep the slots around it in
            /// place.
            /// </summary>
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }
    }
}
