/*
 * Starts a kernel executable as a suspended child whose three standard streams are anonymous
 * pipes, puts it into a JobObject, then resumes it and wraps the bridge's pipe ends as
 * FileStreams. Start builds and checks the command line and environment (CommandLine, QuoteArg,
 * BuildEnvironment, BuildPath, EnvironmentBlock) before it creates any handle, so bad input throws
 * ArgumentException with nothing to clean up. After a successful start, a timer calls TrackSafe
 * every two seconds; Track walks a Toolhelp process snapshot and records descendant pids with
 * their creation times. Kill does a last sweep, terminates the Job, and then ReapOrphans
 * terminates recorded descendants that are still alive outside the Job. State shared by the timer
 * thread and callers is guarded by _gate, and Dispose kills the process before it closes the
 * streams and handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// A kernel subprocess behind anonymous pipes, inside a <see cref="JobObject"/>.
    /// <para>Pipes are the whole transport. Descendants of the kernel are tracked by pid and
    /// creation time, and any still alive outside the Job are terminated when the kernel is killed.</para>
    /// </summary>
    public sealed class KernelProcess : IDisposable
    {
        /// <summary>
        /// Start sets this to "stage:win32code" on failure and to null on success. Because it is
        /// static, it holds whatever the most recent Start to finish wrote, for any instance.
        /// </summary>
        public static string LastStartError;

        /// <summary>NTSTATUS STATUS_CONTROL_C_EXIT.</summary>
        public const uint KillExitCode = 0xC000013A;

        /// <summary>The kernel must go DIRECT: this exact value for NO_PROXY.</summary>
        public const string NoProxyValue = "127.0.0.1,localhost,::1";

        /// <summary>
        /// The variable the Windows sandbox reads; its value is fixed.
        /// </summary>
        public const string SandboxProxyPortsKey = "CODEX_WINDOWS_SANDBOX_PROXY_PORTS";
        /// <summary>
        /// BuildEnvironment writes this under SandboxProxyPortsKey. A launch's Env cannot replace
        /// it, because the key matches the reserved CODEX_ prefix pattern and is rejected.
        /// </summary>
        public const string SandboxProxyPortsValue = "9";

        // ---------------------------------------------------------------- kernel32
        private const uint HANDLE_FLAG_INHERIT = 0x00000001;
        /// <summary>
        /// The child starts with its main thread stopped, so Start can assign it to the Job before
        /// it runs any code or spawns anything. It is resumed only after Assign succeeds.
        /// </summary>
        private const uint CREATE_SUSPENDED = 0x00000004;
        /// <summary>
        /// Tells CreateProcessW that the environment block is UTF-16, which matches
        /// Marshal.StringToHGlobalUni in Start.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// Makes CreateProcessW read the startup info as STARTUPINFOEX, so the attribute list
        /// carrying the handle allowlist takes effect.
        /// </summary>
        private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// With this flag, hStdInput, hStdOutput and hStdError in the startup info become the
        /// child's standard handles.
        /// </summary>
        private const int STARTF_USESTDHANDLES = 0x00000100;
        /// <summary>
        /// PROCESS_TERMINATE is asked for only in ReapOrphans. CreationTime needs only limited
        /// query rights.
        /// </summary>
        private const uint PROCESS_TERMINATE = 0x0001;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint STILL_ACTIVE = 259;
        /// <summary>
        /// With a zero timeout, WAIT_OBJECT_0 means the process handle is signalled (the process
        /// has exited) and WAIT_TIMEOUT means it is still running.
        /// </summary>
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;
        /// <summary>
        /// The duplicate gets the same rights as the source, so the exit-wait handle can be waited
        /// on just like the primary handle.
        /// </summary>
        private const uint DUPLICATE_SAME_ACCESS = 0x00000002;
        /// <summary>
        /// Lets CreationTime tell a process it may not open apart from other OpenProcess failures.
        /// </summary>
        private const int ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// The SECURITY_ATTRIBUTES decides whether both ends start out inheritable. The size is a
        /// buffer-size hint for the pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr read, out IntPtr write,
            ref SECURITY_ATTRIBUTES sa, uint size);
        /// <summary>
        /// Start uses this to clear HANDLE_FLAG_INHERIT on the three ends the bridge keeps.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);
        /// <summary>
        /// Called twice in Start: first with a null list to learn the size it needs, then to
        /// initialise the buffer allocated at that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count,
            int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags,
            IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);
        /// <summary>
        /// Must run on an initialised list before its memory is freed; Start records whether to
        /// call it in listInited.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern void DeleteProcThreadAttributeList(IntPtr list);
        /// <summary>
        /// The command line is passed as a StringBuilder because CreateProcessW may write into that
        /// buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessW(string app, StringBuilder cmd,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags,
            IntPtr environment, string cwd, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
        /// <summary>
        /// Returns the previous suspend count, or uint.MaxValue on failure, which is the value
        /// Start checks.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        /// <summary>
        /// Called with 0 ms throughout, as a non-blocking test of whether a process has exited.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        // ------------------------------------------------- orphan reap / OS hygiene
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        /// <summary>
        /// The creation time, a FILETIME read as a long, is paired with a pid to identify one
        /// specific process even after its pid is reused.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr process,
            out long creation, out long exit, out long kernel, out long user);
        /// <summary>
        /// A pseudo-handle for this process, used as both source and target in DuplicateHandle; it
        /// is not closed.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr srcProcess, IntPtr src,
            IntPtr dstProcess, out IntPtr dst, uint access, bool inherit, uint options);

        /// <summary>
        /// Field order follows the Win32 STARTUPINFOW layout. Start sets only cb, dwFlags and the
        /// three standard handles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            /// <summary>
            /// Start stores the size of STARTUPINFOEX here, not of STARTUPINFO; together with
            /// EXTENDED_STARTUPINFO_PRESENT this marks the extended struct.
            /// </summary>
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars,
                dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }

        /// <summary>
        /// CreateProcessW fills in both handles. Start closes hThread, and the KernelProcess
        /// instance keeps hProcess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Used for the pipes (inheritable, no descriptor) and, under hardening, as the process
        /// attributes (a descriptor, not inheritable).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>When set, the Job is created with UI restrictions.</summary>
        public static bool JobUiRestrictions = false;

        /// <summary>
        /// The Unicode layout for Process32FirstW and Process32NextW. dwSize must equal the struct
        /// size before the first call, and Snapshot sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        /// <summary>
        /// Snapshot passes the process-snapshot flag and pid 0. Failure returns
        /// INVALID_HANDLE_VALUE (-1).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32 e);

        // The only handles the child inherits are the ones listed under this attribute.
        private static readonly IntPtr PROC_THREAD_ATTRIBUTE_HANDLE_LIST = new IntPtr(0x00020002);

        // ---------------------------------------------------------------- state
        private IntPtr _hProcess;
        /// <summary>
        /// The kernel root's pid. Track checks it against _created to detect reuse and never stores
        /// it in _tracked.
        /// </summary>
        public readonly int Pid;
        /// <summary>
        /// Zero when GetProcessTimes failed in the constructor. In that case Track returns at once
        /// on every sweep, so no descendants are ever recorded.
        /// </summary>
        private readonly long _created;
        private readonly ExitWaitHandle _exitWait;   // waits on the process's own exit
        /// <summary>
        /// Owned by this instance. Kill terminates and then disposes it.
        /// </summary>
        private readonly JobObject _job;
        /// <summary>
        /// Guards _hProcess, _tracker, _tracked, the kill and dispose flags, the kill reason and
        /// the counters. Snapshots and OpenProcess calls run outside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// The timer calls TrackSafe every 2 s. StopTracker swaps this to null under _gate, so only
        /// one caller disposes a given timer.
        /// </summary>
        private Timer _tracker;
        /// <summary>
        /// Maps a descendant pid to its creation time, or 0 when the time could not be read.
        /// Entries are only ever added or updated here, never removed.
        /// </summary>
        private readonly Dictionary<int, long> _tracked = new Dictionary<int, long>();
        /// <summary>
        /// Each flag makes the body of Kill or Dispose run at most once.
        /// </summary>
        private bool _killed, _disposed;
        private string _killReason;
        /// <summary>
        /// Running totals added by every ReapOrphans call, exposed through the matching properties.
        /// </summary>
        private int _orphansKilled, _orphansUnreachable;
        /// <summary>
        /// Once _tracked holds this many entries, the publishing loop in Track stops at the first
        /// new pid, which also skips any updates later in that loop.
        /// </summary>
        private const int MaxTracked = 4096;

        /// <summary>
        /// The bridge's pipe ends. Writing to Stdin feeds the kernel's standard input, and Stdout
        /// and Stderr read its output. They are synchronous FileStreams with 64 KiB buffers.
        /// </summary>
        public readonly Stream Stdin, Stdout, Stderr;

        /// <summary>
        /// Takes ownership of pi.hProcess and the three bridge pipe ends. Start zeroes its own
        /// copies only after this constructor returns.
        /// </summary>
        private KernelProcess(PROCESS_INFORMATION pi, JobObject job,
            IntPtr inW, IntPtr outR, IntPtr errR)
        {
            _hProcess = pi.hProcess;
            Pid = pi.dwProcessId;
            _job = job;
            long c, e, k, u;
            // A failure leaves _created at 0, which turns off descendant tracking for this
            // instance.
            _created = GetProcessTimes(_hProcess, out c, out e, out k, out u) ? c : 0;
            // The exit wait gets its own handle: the primary one is closed under _gate and its
            // number reused — waiting on that would wait on something else.
            IntPtr own;
            // If this throws, kp in Start stays null, so Start's catch terminates the process and
            // closes the pipe ends itself.
            if (!DuplicateHandle(GetCurrentProcess(), _hProcess, GetCurrentProcess(), out own,
                0, false, DUPLICATE_SAME_ACCESS))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateHandle");
            }
            _exitWait = new ExitWaitHandle(own);
            // ownsHandle is true, so disposing a stream closes its pipe end. After Stdin closes,
            // no write handle to the kernel's input remains, and the kernel's reads reach end of
            // input.
            Stdin = new FileStream(new SafeFileHandle(inW, true), FileAccess.Write, 65536, false);
            Stdout = new FileStream(new SafeFileHandle(outR, true), FileAccess.Read, 65536, false);
            Stderr = new FileStream(new SafeFileHandle(errR, true), FileAccess.Read, 65536, false);
        }

        /// <summary>
        /// Wraps the duplicated process handle so ThreadPool.RegisterWaitForSingleObject and
        /// WaitOne can wait for it. A process handle becomes signalled when the process ends.
        /// </summary>
        private sealed class ExitWaitHandle : WaitHandle
        {
            public ExitWaitHandle(IntPtr owned)
            {
                SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(owned, true);
            }
        }

        /// <summary>
        /// The steps must run in this order: pipes, handle allowlist, suspended create, Job assign,
        /// resume, close the child's pipe ends, wrap. Any failure inside the try becomes a
        /// BridgeError, while the finally block frees native memory on both paths.
        /// </summary>
        public static KernelProcess Start(KernelLaunch l)
        {
            if (l == null) throw new ArgumentNullException("l");
            // CommandLine, EnvironmentBlock and the Cwd check all run before the try, so their
            // ArgumentExceptions reach the caller unchanged, with no handle yet allocated.
            string cmd = CommandLine(l);
            string env = EnvironmentBlock(BuildEnvironment(l));
            if (string.IsNullOrEmpty(l.Cwd) || !Path.IsPathRooted(l.Cwd))
                throw new ArgumentException("KernelLaunch.Cwd must be an absolute path");

            IntPtr inR = IntPtr.Zero, inW = IntPtr.Zero, outR = IntPtr.Zero, outW = IntPtr.Zero,
                   errR = IntPtr.Zero, errW = IntPtr.Zero, nul = IntPtr.Zero,
                   list = IntPtr.Zero, handles = IntPtr.Zero, lpSD = IntPtr.Zero,
                   saPtr = IntPtr.Zero, envBlock = IntPtr.Zero;
            bool listInited = false;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            JobObject job = null;
            KernelProcess kp = null;
            // Names the step in progress for LastStartError and the log. For example, a
            // Win32Exception from ResumeThread with code 5 gives "resume:5", while a non-Win32
            // exception gives "<stage>:0".
            string stage = "pipe";
            try
            {
                // All six pipe ends are created inheritable. The next step clears that flag on the
                // bridge's three ends.
                var sa = new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    bInheritHandle = 1
                };
                if (!CreatePipe(out inR, out inW, ref sa, 65536)) throw Fail(stage);
                // Stdout asks for a 1 MiB buffer; stdin and stderr ask for 64 KiB.
                if (!CreatePipe(out outR, out outW, ref sa, 1048576)) throw Fail(stage);
                if (!CreatePipe(out errR, out errW, ref sa, 65536)) throw Fail(stage);
                // The bridge's own ends are not inheritable.
                stage = "inherit";
                if (!SetHandleInformation(inW, HANDLE_FLAG_INHERIT, 0)
                    || !SetHandleInformation(outR, HANDLE_FLAG_INHERIT, 0)
                    || !SetHandleInformation(errR, HANDLE_FLAG_INHERIT, 0))
                    throw Fail(stage);

                stage = "attributes";
                IntPtr size = IntPtr.Zero;
                // This first call only reports the size it needs. If size stays zero, the
                // attributes stage fails.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                if (size == IntPtr.Zero) throw Fail(stage);
                list = Marshal.AllocHGlobal(size);
                if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) throw Fail(stage);
                // Set only after initialisation succeeds, so the finally block deletes only a list
                // that was really initialised.
                listInited = true;
                // Only the three child ends are handed to the kernel.
                handles = Marshal.AllocHGlobal(3 * IntPtr.Size);
                Marshal.WriteIntPtr(handles, 0, inR);
                Marshal.WriteIntPtr(handles, IntPtr.Size, outW);
                Marshal.WriteIntPtr(handles, 2 * IntPtr.Size, errW);
                // The byte size is three handles, for example 24 bytes in a 64-bit process. The
                // handles buffer is read during CreateProcessW, so it is freed only in the finally
                // block.
                if (!UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
                    handles, new IntPtr(3 * IntPtr.Size), IntPtr.Zero, IntPtr.Zero)) throw Fail(stage);

                var si = new STARTUPINFOEX();
                si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
                si.StartupInfo.hStdInput = inR;
                si.StartupInfo.hStdOutput = outW;
                si.StartupInfo.hStdError = errW;
                si.lpAttributeList = list;

                // When hardening is on, the process gets a protected security descriptor, passed to
                // CreateProcessW as the process attributes.
                stage = "sd";
                // When hardening is off, saPtr stays zero and CreateProcessW gets no process
                // attributes.
                if (LocalConfig.HardenKernelProcess)
                {
                    lpSD = AclGuard.BuildProtectedProcessSd();
                    var psa = new SECURITY_ATTRIBUTES
                    {
                        nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                        lpSecurityDescriptor = lpSD,
                        bInheritHandle = 0
                    };
                    saPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)));
                    Marshal.StructureToPtr(psa, saPtr, false);
                }
                // EnvironmentBlock already ends the string with an extra '\0', and
                // StringToHGlobalUni adds its own terminator after it.
                envBlock = Marshal.StringToHGlobalUni(env);

                stage = "create";
                // The capacity leaves room for the terminating character in the buffer
                // CreateProcessW may modify.
                var argv = new StringBuilder(cmd, cmd.Length + 1);
                // inheritHandles must be true for the handle list to take effect. The list then
                // limits the inherited handles to inR, outW and errW.
                if (!CreateProcessW(l.Exe, argv, saPtr, IntPtr.Zero, true,
                    CREATE_SUSPENDED | CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT | EXTENDED_STARTUPINFO_PRESENT,
                    envBlock, l.Cwd, ref si, out pi))
                {
                    // Resets pi so the catch block does not try to terminate or close handles from
                    // a failed call.
                    pi = new PROCESS_INFORMATION();
                    throw Fail(stage);
                }

                stage = "job";
                job = new JobObject(JobUiRestrictions ? 255U : 0U);
                stage = "assign";
                // The child is still suspended here, so it joins the Job before it can start any
                // process of its own.
                job.Assign(pi.hProcess);
                stage = "resume";
                // On failure the catch block terminates the still-suspended child.
                if (ResumeThread(pi.hThread) == uint.MaxValue) throw Fail(stage);
                // Zeroing hThread keeps the finally block from closing it a second time.
                CloseHandle(pi.hThread);
                pi.hThread = IntPtr.Zero;
                // The child's ends are not ours to keep.
                CloseHandle(inR); inR = IntPtr.Zero;
                // Once the bridge's copies of the child's ends are closed, Stdout and Stderr reach
                // end of file when the kernel and any other holders of the write ends have closed
                // them.
                CloseHandle(outW); outW = IntPtr.Zero;
                CloseHandle(errW); errW = IntPtr.Zero;
                stage = "streams";
                // Ownership of the pipe ends now belongs to kp. Zeroing the locals keeps the catch
                // and finally blocks from closing them.
                kp = new KernelProcess(pi, job, inW, outR, errR);
                inW = outR = errR = IntPtr.Zero;
                // The first sweep runs 2 s after start and then every 2 s. The lambda captures kp,
                // which is assigned by then.
                kp._tracker = new Timer(_ => kp.TrackSafe(), null, 2000, 2000);
                LastStartError = null;
                return kp;
            }
            catch (Exception ex)
            {
                // Exceptions that are not Win32Exception, such as those from JobObject or the
                // FileStreams, report code 0.
                int win32 = ex is Win32Exception ? ((Win32Exception)ex).NativeErrorCode : 0;
                LastStartError = stage + ":" + win32.ToString(CultureInfo.InvariantCulture);
                try
                {
                    // Logging is wrapped in its own try so that a logging failure cannot replace
                    // the BridgeError below.
                    Log.Warn("kernel: start failed at {0} (win32 {1}; {2})", stage, win32, ex.GetType().Name);
                }
                catch { }
                // Once kp exists, Kill and Dispose take care of the Job, the process, the streams
                // and the handles.
                if (kp != null) { try { kp.Kill("start"); kp.Dispose(); } catch { } }
                else
                {
                    // Before kp exists, the child (suspended or already resumed) is terminated
                    // with exit code 1 and its handle closed by hand.
                    if (pi.hProcess != IntPtr.Zero)
                    {
                        TerminateProcess(pi.hProcess, 1);
                        CloseHandle(pi.hProcess);
                    }
                    if (job != null) job.Dispose();
                    if (inW != IntPtr.Zero) CloseHandle(inW);
                    if (outR != IntPtr.Zero) CloseHandle(outR);
                    if (errR != IntPtr.Zero) CloseHandle(errR);
                }
                // The original exception is not attached. The failure details are only in
                // LastStartError and the log.
                throw new BridgeError("local_runtime",
                    new Dictionary<string, object>(StringComparer.Ordinal) { { "why", "start" } });
            }
            finally
            {
                // Runs on success and failure alike. Handles already zeroed after a close or a
                // transfer are skipped.
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (inR != IntPtr.Zero) CloseHandle(inR);
                if (outW != IntPtr.Zero) CloseHandle(outW);
                if (errW != IntPtr.Zero) CloseHandle(errW);
                if (listInited) DeleteProcThreadAttributeList(list);
                if (list != IntPtr.Zero) Marshal.FreeHGlobal(list);
                if (handles != IntPtr.Zero) Marshal.FreeHGlobal(handles);
                if (saPtr != IntPtr.Zero) Marshal.FreeHGlobal(saPtr);
                AclGuard.FreeSd(lpSD);
                if (envBlock != IntPtr.Zero) Marshal.FreeHGlobal(envBlock);
            }
        }

        /// <summary>
        /// Reads the last Win32 error at once, so it must be called directly after the API call
        /// that failed, before any other call can overwrite it.
        /// </summary>
        private static Win32Exception Fail(string stage)
        {
            return new Win32Exception(Marshal.GetLastWin32Error(), stage);
        }

        /// <summary>
        /// The spawn configuration as a CreateProcessW command line: the quoted executable, then each
        /// argument quoted by <see cref="QuoteArg"/>.
        /// </summary>
        public static string CommandLine(KernelLaunch l)
        {
            // Exe is placed between quotes as it is, so it must not contain a quote (which would
            // end the program name early) or a control character.
            if (string.IsNullOrEmpty(l.Exe) || !Path.IsPathRooted(l.Exe)
                || l.Exe.IndexOf('"') >= 0 || HasControl(l.Exe))
                throw new ArgumentException("KernelLaunch.Exe must be an absolute path");
            StringBuilder sb = new StringBuilder();
            sb.Append('"').Append(l.Exe).Append('"');
            if (l.Args != null)
            {
                foreach (string a in l.Args)
                {
                    // A NUL would cut the command-line string short, so null and NUL-containing
                    // arguments are rejected.
                    if (a == null || a.IndexOf('\0') >= 0) throw new ArgumentException("KernelLaunch.Args: null or NUL");
                    sb.Append(' ').Append(QuoteArg(a));
                }
            }
            // CreateProcessW limits the command line to 32767 characters including the terminator,
            // so at most 32766 are allowed here.
            if (sb.Length >= 32767) throw new ArgumentException("KernelLaunch: command line too long");
            return sb.ToString();
        }

        /// <summary>CreateProcessW's quoting: backslashes are literal EXCEPT before `"`.</summary>
        public static string QuoteArg(string a)
        {
            // Non-empty arguments without space, tab, quote, newline or vertical tab are returned
            // as they are. An empty argument becomes "" so it still counts as an argument.
            if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"', '\n', '\v' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in a)
            {
                // Backslashes are only counted here, because their output form depends on what
                // follows them.
                if (c == '\\') { bs++; continue; }
                // Before a quote, each pending backslash is doubled and one more escapes the
                // quote. For example, the input a\"b becomes "a\\\"b".
                if (c == '"') { sb.Append('\\', bs * 2 + 1); bs = 0; sb.Append('"'); continue; }
                // Before any other character, the pending backslashes are literal and copied once.
                sb.Append('\\', bs); bs = 0; sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\my dir\ becomes "C:\my dir\\".
            sb.Append('\\', bs * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // ======================================================================= EnvironmentContract

        /// The keys the bridge always sets itself.
        public static readonly string[] FixedKeys = { "PATH", "TEMP", "TMP", "CODEX_HOME",
            "CODEX_REFRESH_TOKEN_URL_OVERRIDE", "NO_PROXY", "CODEX_WINDOWS_SANDBOX_PROXY_PORTS" };

        /// Inherited when present — and only those: a deliberate allowlist, not an inherit-then-
        /// override.
        public static readonly string[] InheritedKeys = { "SystemRoot", "windir", "SystemDrive", "ComSpec",
            "PATHEXT", "OS", "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS", "COMPUTERNAME",
            "USERPROFILE", "USERNAME", "USERDOMAIN", "HOMEDRIVE", "HOMEPATH", "APPDATA", "LOCALAPPDATA",
            "ProgramData", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
            "CommonProgramFiles", "CommonProgramFiles(x86)", "PUBLIC" };

        /// <summary>
        /// The kernel's environment: the inherited allowlist, the fixed keys, then the launch's own
        /// variables, whose keys must not shadow a reserved or secret-looking name.
        /// </summary>
        public static IList<KeyValuePair<string, string>> BuildEnvironment(KernelLaunch l)
        {
            if (l == null) throw new ArgumentNullException("l");
            // KernelHome becomes CODEX_HOME, and TempDir becomes both TEMP and TMP.
            if (string.IsNullOrEmpty(l.KernelHome) || !Path.IsPathRooted(l.KernelHome) || HasControl(l.KernelHome))
                throw new ArgumentException("KernelLaunch.KernelHome must be an absolute path");
            if (string.IsNullOrEmpty(l.TempDir) || !Path.IsPathRooted(l.TempDir) || HasControl(l.TempDir))
                throw new ArgumentException("KernelLaunch.TempDir must be an absolute path");
            // A port of 0 means no token URL override. A non-zero port is accepted only for the
            // AppServer kind.
            if (l.ForwarderPort < 0 || l.ForwarderPort > 65535)
                throw new ArgumentException("KernelLaunch.ForwarderPort");
            if (l.ForwarderPort > 0 && l.Kind != KernelProcessKind.AppServer)
                throw new ArgumentException("KernelLaunch.ForwarderPort is for the app-server build process only");

            // Keys sort case-insensitively by ordinal comparison, so the block comes out in name
            // order and names that differ only in case share one entry.
            var env = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in InheritedKeys)
            {
                string value = Environment.GetEnvironmentVariable(key);
                // Inherited values that are empty or contain control characters are skipped
                // without error.
                if (!string.IsNullOrEmpty(value) && !HasControl(value)) env[key] = value;
            }
            // PATH is rebuilt from scratch rather than copied from this process.
            env["PATH"] = BuildPath(l.PathPrepend);
            env["TEMP"] = l.TempDir;
            env["TMP"] = l.TempDir;
            env["CODEX_HOME"] = l.KernelHome;
            env["NO_PROXY"] = NoProxyValue;
            env[SandboxProxyPortsKey] = SandboxProxyPortsValue;
            if (l.ForwarderPort > 0)
            {
                env["CODEX_REFRESH_TOKEN_URL_OVERRIDE"] = "http://127.0.0.1:"
                    + l.ForwarderPort.ToString(CultureInfo.InvariantCulture) + "/no-refresh";
            }
            if (l.Env != null)
            {
                foreach (KeyValuePair<string, string> kv in l.Env)
                {
                    string key = kv.Key;
                    // Keys must start with an uppercase letter and use only uppercase letters,
                    // digits and underscores, 64 characters at most. Reserved and secret-like
                    // names are rejected: FOO_BAR passes, while BUILD_TOKEN, MY_API_KEY and path
                    // fail.
                    if (key == null || !RpcArgs.FullMatch("^[A-Z][A-Z0-9_]{0,63}$", key)
                        || RpcArgs.FullMatch("^(?:PATH|SYSTEMROOT|WINDIR|SYSTEMDRIVE|COMSPEC|PATHEXT|OS|PROCESSOR_ARCHITECTURE|NUMBER_OF_PROCESSORS|COMPUTERNAME|USERPROFILE|USERNAME|USERDOMAIN|HOMEDRIVE|HOMEPATH|APPDATA|LOCALAPPDATA|PROGRAMDATA|PROGRAMFILES|PROGRAMFILES\\(X86\\)|PROGRAMW6432|COMMONPROGRAMFILES|COMMONPROGRAMFILES\\(X86\\)|PUBLIC|PYTHONPATH|PYTHONHOME|PYTHONSTARTUP|PYTHONINSPECT|RUST_LOG|CODEX_HOME|CODEX_REFRESH_TOKEN_URL_OVERRIDE|CODEX_[A-Z0-9_]*|OPENAI_[A-Z0-9_]*|WTM_CLIENT_[A-Z0-9_]*|WTM_FAKE_[A-Z0-9_]*|WTM_LOOPBACK_[A-Z0-9_]*|WEBVIEW2_[A-Z0-9_]*|[A-Z0-9_]*(?:TOKEN|SECRET|PASSW|APIKEY|API_KEY|CREDENTIAL)[A-Z0-9_]*)$", key))
                        throw new ArgumentException("KernelLaunch.Env: key not allowed: " + (key ?? "(null)"));
                    // A null value becomes empty and is written as "KEY=".
                    string value = kv.Value ?? "";
                    if (value.IndexOf('\0') >= 0)
                        throw new ArgumentException("KernelLaunch.Env: NUL in the value of " + key);
                    // The app-server build keeps the bridge's proxy and temp settings.
                    if (l.Kind != KernelProcessKind.AppServer || (!IsProxyKey(key) && key != "TEMP" && key != "TMP"))
                        env[key] = value;
                }
            }
            // WTM_FAKE_ keys are rejected in Env, so this copy from this process's own
            // environment, gated on DevEnv, is the only way they reach the kernel.
            if (DevEnv.Get("WTM_CLIENT_KERNEL_EXE") != null)
            {
                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    string key = entry.Key as string;
                    string value = entry.Value as string;
                    if (key != null && value != null && key.StartsWith("WTM_FAKE_", StringComparison.OrdinalIgnoreCase)
                        && key.IndexOf('=') < 0 && value.IndexOf('\0') < 0)
                        env[key] = value;
                }
            }
            // The list keeps the sorted key order, which EnvironmentBlock writes out as it is.
            return new List<KeyValuePair<string, string>>(env);
        }

        /// <summary>
        /// Matches PROXY and any key ending in _PROXY, in any case. For example, https_proxy and
        /// NO_PROXY match, but PROXYHOST does not.
        /// </summary>
        public static bool IsProxyKey(string key)
        {
            return key != null && (key.Equals("PROXY", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("_PROXY", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// `PATH`: the launch's own folders first, then the Windows system folders. Nothing of the
        /// inherited PATH is kept.
        /// </summary>
        public static string BuildPath(IList<string> prepend)
        {
            // A null prepend list gives only the system folders.
            var parts = new List<string>();
            if (prepend != null)
            {
                foreach (string part in prepend)
                {
                    // A ';' would split the entry in two and a '"' would change how it is parsed,
                    // so each entry must be an absolute folder with neither.
                    if (string.IsNullOrEmpty(part) || !Path.IsPathRooted(part) || part.IndexOf(';') >= 0
                        || part.IndexOf('"') >= 0 || HasControl(part))
                        throw new ArgumentException("KernelLaunch.PathPrepend: not an absolute folder: " + (part ?? "(null)"));
                    parts.Add(part);
                }
            }
            string sys = Environment.GetEnvironmentVariable("SystemRoot");
            // Falls back to the Windows folder when SystemRoot is unset or empty in this process.
            if (string.IsNullOrEmpty(sys)) sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Trimming avoids a doubled separator, for example C:\Windows\ plus \System32. With
            // prepend [D:\tools] the result starts D:\tools;C:\Windows\System32;C:\Windows;...
            sys = sys.TrimEnd('\\');
            parts.Add(sys + "\\System32");
            parts.Add(sys);
            parts.Add(sys + "\\System32\\Wbem");
            parts.Add(sys + "\\System32\\WindowsPowerShell\\v1.0\\");
            return string.Join(";", parts.ToArray());
        }

        /// <summary>A CREATE_UNICODE_ENVIRONMENT block: KEY=VALUE\0 ... \0.</summary>
        private static string EnvironmentBlock(IList<KeyValuePair<string, string>> env)
        {
            // For example, pairs A=1 and B=2 give "A=1\0B=2\0\0": each entry is terminated, and
            // one extra '\0' ends the block.
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in env)
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\0');
            sb.Append('\0');
            return sb.ToString();
        }

        /// <summary>
        /// True for any character below a space (which covers NUL, tab, CR and LF) and for DEL.
        /// </summary>
        private static bool HasControl(string s)
        {
            foreach (char c in s)
            {
                if (c < ' ' || c == 127) return true;
            }
            return false;
        }

        // ======================================================================= lifecycle

        public IntPtr ProcessHandle { get { return _hProcess; } }
        /// <summary>
        /// The caller gets the live Job, which Kill later terminates and disposes.
        /// </summary>
        public JobObject Job { get { return _job; } }

        /// <summary>
        /// Reports true after Dispose has closed the handle, as well as after a real exit.
        /// </summary>
        public bool HasExited
        {
            get
            {
                lock (_gate)
                {
                    if (_hProcess == IntPtr.Zero) return true;
                    return WaitForSingleObject(_hProcess, 0) == WAIT_OBJECT_0;
                }
            }
        }

        /// <summary>
        /// Null while the process runs, after Dispose, or when the query fails. The uint is cast to
        /// int, so KillExitCode reads as -1073741510.
        /// </summary>
        public int? ExitCode
        {
            get
            {
                lock (_gate)
                {
                    if (_hProcess == IntPtr.Zero) return null;
                    uint c;
                    if (WaitForSingleObject(_hProcess, 0) != WAIT_OBJECT_0
                        || !GetExitCodeProcess(_hProcess, out c)) return null;
                    return (int)c;
                }
            }
        }
        /// <summary>Why THIS process was killed, as passed to <see cref="Kill"/>.</summary>
        public string KillReason { get { lock (_gate) return _killReason; } }

        /// <summary>Descendants reaped / descendants that could not be reached, summed over kills.</summary>
        public int OrphansKilled { get { lock (_gate) return _orphansKilled; } }
        /// <summary>
        /// These only grow: each Kill that reaches ReapOrphans adds its counts to them.
        /// </summary>
        public int OrphansUnreachable { get { lock (_gate) return _orphansUnreachable; } }

        /// <summary>The pids of the tracked descendants.</summary>
        public int[] TrackedDescendants()
        {
            // Returns a copy taken under _gate, so callers may keep it while tracking goes on.
            lock (_gate)
            {
                int[] r = new int[_tracked.Count];
                _tracked.Keys.CopyTo(r, 0);
                return r;
            }
        }

        // ======================================================================= timeline watch

        /// <summary>Completes with the exit code when the process exits, or with null after
        /// <paramref name="timeout"/>. A pool wait on the exit handle, not a poll; the registration
        /// is released once the task completes.</summary>
        public Task<int?> WaitExitAsync(TimeSpan timeout)
        {
            // If the process has already exited, the task is returned completed, with no pool
            // registration.
            var tcs = new TaskCompletionSource<int?>();
            if (HasExited) { tcs.TrySetResult(ExitCode); return tcs.Task; }
            long ms = (long)timeout.TotalMilliseconds;
            // Any negative timeout means wait without limit. Values above int.MaxValue ms (about
            // 24.8 days) are clamped.
            if (ms < 0) ms = -1; // INFINITE
            if (ms > int.MaxValue) ms = int.MaxValue;
            System.Threading.RegisteredWaitHandle reg = null;
            try
            {
                // executeOnlyOnce is true, so the callback fires once. On timeout the task yields
                // null even though the process may still be running.
                reg = ThreadPool.RegisterWaitForSingleObject(
                    _exitWait,
                    (state, timedOut) => tcs.TrySetResult(timedOut ? null : ExitCode),
                    null, (int)ms, true);
            }
            catch (ObjectDisposedException) { tcs.TrySetResult(ExitCode); }
            // The registration is released as soon as the task completes, whichever way it ended.
            if (reg != null) tcs.Task.ContinueWith(_ => { try { reg.Unregister(null); } catch { } });
            return tcs.Task;
        }

        /// <summary>
        /// Closing the write end lets the kernel see end of input. Errors, including a repeat
        /// close, are swallowed.
        /// </summary>
        public void CloseStdin() { try { Stdin.Dispose(); } catch { } }

        /// <summary>Kill the whole Job tree, then any tracked descendant outside it. Idempotent.</summary>
        public void Kill(string why)
        {
            // The first caller wins and its reason is kept; later calls return at once, even with
            // a different reason.
            lock (_gate) { if (_killed) return; _killed = true; _killReason = why; }
            // No new sweep starts after this, but a callback already running may still finish.
            StopTracker();
            // Last sweep while the root is still alive, so its descendants are known pids.
            if (!HasExited) TrackSafe();
            // Every process in the Job ends with KillExitCode, including the root.
            _job.Terminate(KillExitCode);
            // Runs after the Job is terminated, so only tracked descendants outside the Job remain
            // to be killed.
            ReapOrphans();
            // Disposed only after ReapOrphans, because ReapOrphans asks the Job whether each
            // process is a member.
            _job.Dispose();
            // The wait is bounded.
            try { _exitWait.WaitOne(5000); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Safe to call more than once: only the caller that takes the non-null timer disposes it.
        /// </summary>
        private void StopTracker()
        {
            Timer t;
            lock (_gate) { t = _tracker; _tracker = null; }
            if (t != null) { try { t.Dispose(); } catch { } }
        }

        /// <summary>The timer's callback: it never throws. Once the root has exited the tracker
        /// stops.</summary>
        private void TrackSafe()
        {
            // Exceptions are swallowed because an exception escaping a Timer callback would end
            // the process.
            try
            {
                // After the root exits, its pid no longer identifies the kernel, so sweeping
                // stops.
                if (HasExited) { StopTracker(); return; }
                Track();
            }
            catch { }
        }

        // ....................................................................... identity + walk

        private static long CreationTime(int pid, out bool denied)
        {
            // Returns 0 when the process cannot be opened and also when its times cannot be read.
            // denied is set only for ERROR_ACCESS_DENIED.
            denied = false;
            IntPtr p = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (p == IntPtr.Zero)
            {
                denied = Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
                return 0;
            }
            try
            {
                long c, e, k, u;
                return GetProcessTimes(p, out c, out e, out k, out u) ? c : 0;
            }
            finally { CloseHandle(p); }
        }

        /// <summary>ALL processes with (pid, parent) — the only sound input for subtree discovery.</summary>
        private static List<KeyValuePair<int, int>> Snapshot()
        {
            // A failed snapshot gives an empty list. Track then finds no new pids, and ReapOrphans
            // treats every tracked pid as gone.
            var list = new List<KeyValuePair<int, int>>();
            IntPtr snap = CreateToolhelp32Snapshot(2 /*TH32CS_SNAPPROCESS*/, 0);
            if (snap == new IntPtr(-1) || snap == IntPtr.Zero) return list;
            try
            {
                // dwSize must be set before Process32FirstW, or the call fails.
                var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                if (!Process32FirstW(snap, ref e)) return list;
                // The parent pid is recorded as the system reports it. It may now belong to a
                // newer process, which Track rules out by comparing creation times.
                do list.Add(new KeyValuePair<int, int>((int)e.th32ProcessID, (int)e.th32ParentProcessID));
                while (Process32NextW(snap, ref e));
            }
            finally { CloseHandle(snap); }
            return list;
        }

        /// <summary>
        /// Walks the process snapshot from the kernel root. A process joins when its parent is known
        /// and its creation time is not earlier than the parent's (pid reuse); its creation time
        /// (0 when it cannot be opened) becomes its key. Previously tracked pids whose creation time
        /// still matches are seeded into the walk.
        /// </summary>
        private void Track()
        {
            // The snapshot is taken before the root check, and both run outside _gate.
            List<KeyValuePair<int, int>> procs = Snapshot();
            // The kernel child itself must still carry the creation time recorded at start.
            var keys = new Dictionary<int, long>();
            bool denied;
            // If the root's pid is now another process, or its time cannot be read, the whole
            // sweep is skipped.
            if (_created == 0 || CreationTime(Pid, out denied) != _created) return;
            keys[Pid] = _created;

            // Every earlier proof that still holds is seeded into the walk, so a descendant whose
            // parent already exited is still reached.
            List<KeyValuePair<int, long>> prior;
            // The copy is taken under _gate, and the slow OpenProcess checks run on the copy
            // outside it.
            lock (_gate) prior = new List<KeyValuePair<int, long>>(_tracked);
            foreach (var kv in prior)
            {
                // Entries with time 0 cannot be verified, so they are never seeded. They can be
                // found again only through a known parent.
                if (kv.Value != 0 && CreationTime(kv.Key, out denied) == kv.Value) keys[kv.Key] = kv.Value;
            }
            var known = new HashSet<int>(keys.Keys);
            bool progress = true;
            // Each round adds children of pids found earlier, since a child may come before its
            // parent in the snapshot. For 100 → 200 → 300 with 300 listed first, rounds one and
            // two add 200 and 300, and round three finds nothing and stops.
            for (int round = 0; progress && round < 64; round++)
            {
                progress = false;
                foreach (var pair in procs)
                {
                    int pid = pair.Key, parent = pair.Value;
                    // Skips pid 0, entries that are their own parent, pids already decided, and
                    // entries whose parent is not yet known.
                    if (pid == 0 || pid == parent || known.Contains(pid) || !keys.ContainsKey(parent)) continue;
                    long t = CreationTime(pid, out denied);
                    long pt = keys[parent];
                    // The pid is marked known, so it is not checked again, but it is not added to
                    // keys, so its children are never followed.
                    if (t != 0 && pt != 0 && t < pt) { known.Add(pid); continue; } // impossible timeline: pid reuse
                    known.Add(pid);
                    // A time of 0 still joins and its children are followed, but the timeline
                    // check is skipped for it and for them.
                    keys[pid] = t;
                    progress = true;
                }
            }
            // Publish every pid this walk knows; a 0 (unreadable) never replaces a known key.
            lock (_gate)
            {
                foreach (var kv in keys)
                {
                    if (kv.Key == Pid) continue;
                    long existing; bool have = _tracked.TryGetValue(kv.Key, out existing);
                    // A new pid is stored even with time 0. An existing time is replaced only by a
                    // different non-zero one, so 0 → t updates the entry, while t → 0 keeps t.
                    if (!have || (existing != kv.Value && kv.Value != 0))
                    {
                        // Only additions count toward the cap; updates to existing keys are never
                        // blocked by it.
                        if (!have && _tracked.Count >= MaxTracked) break;
                        _tracked[kv.Key] = kv.Value;
                    }
                }
            }
        }

        /// <summary>TerminateProcess any tracked descendant still alive whose creation time still
        /// equals the recorded one and that is not a member of this Job. Unreadable or unopenable
        /// ones are counted as unreachable.
        /// </summary>
        private void ReapOrphans()
        {
            List<KeyValuePair<int, long>> tracked;
            lock (_gate) tracked = new List<KeyValuePair<int, long>>(_tracked);
            // With nothing tracked, no snapshot is taken and the counters stay as they are.
            if (tracked.Count == 0) return;
            var snapshot = new HashSet<int>();
            // Pids missing from this snapshot have exited and are skipped without being counted.
            foreach (var pair in Snapshot()) snapshot.Add(pair.Key);
            int killed = 0, unreachable = 0;
            {
                foreach (var kv in tracked)
                {
                    int pid = kv.Key;
                    if (!snapshot.Contains(pid)) continue;
                    // Time 0 cannot prove identity, so the pid is counted unreachable and left
                    // alone.
                    if (kv.Value == 0) { unreachable++; continue; }
                    IntPtr p = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE,
                        false, pid);
                    if (p == IntPtr.Zero) { unreachable++; continue; }
                    try
                    {
                        long c, e, k, u;
                        // A different creation time means the pid now belongs to an unrelated
                        // process. It is skipped and not counted.
                        if (!GetProcessTimes(p, out c, out e, out k, out u) || c != kv.Value) continue;
                        if (WaitForSingleObject(p, 0) != WAIT_TIMEOUT) continue; // gone anyway
                        // Members of this bridge's own Job are left to the Job.
                        if (_job.Contains(p)) continue;
                        // Only a terminate that succeeds counts as killed; a failed one counts as
                        // unreachable.
                        if (TerminateProcess(p, KillExitCode)) killed++; else unreachable++;
                    }
                    finally { CloseHandle(p); }
                }
            }
            // These counters are a history across kills, not a verdict about the last one.
            lock (_gate) { _orphansKilled += killed; _orphansUnreachable += unreachable; }
        }

        /// <summary>
        /// Only the first caller proceeds past the flag.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // Records "dispose" as the kill reason only if no earlier Kill has set one.
            try { Kill("dispose"); } catch { }
            StopTracker();
            try { Stdin.Dispose(); } catch { }
            try { Stdout.Dispose(); } catch { }
            try { Stderr.Dispose(); } catch { }
            // Disposed after Kill's bounded wait, which has already used it.
            try { _exitWait.Dispose(); } catch { }
            lock (_gate)
            {
                // Closed under _gate so HasExited and ExitCode never use a closed handle. After
                // this they report true and null.
                if (_hProcess != IntPtr.Zero) { CloseHandle(_hProcess); _hProcess = IntPtr.Zero; }
            }
        }
    }
}
