/*
 * Builds the absolute paths of the bundled kernel and Python runtime from their two install
 * folders, and checks them before use. For fills each group of paths only when its folder is
 * non-empty, leaving the rest null. Missing reports the first absent part as "runtime", "kernel"
 * or "pyrt", or null when every needed file exists.
 */
namespace FenviZa.Client.Local
{
    using System.IO;

    /// <summary>
    /// Absolute paths of the bundled proof runtime: the kernel executable
    /// (<c>bin/codex.exe</c>) and the Python probe + reaper
    /// (<c>wtm/sandbox_probe.py</c>, <c>wtm/reap.py</c>).
    /// </summary>
    public sealed class ProofRuntime
    {
        public static ProofRuntime For(string kernelVersion, string kernelDir, string pyrtDir)
        {
            var r = new ProofRuntime();
            r.KernelVersion = kernelVersion;
            r.KernelDir = kernelDir;
            r.PyrtDir = pyrtDir;
            if (!string.IsNullOrEmpty(kernelDir))
            {
                // A non-null value from DevEnv replaces the derived kernel path, but Missing still
                // requires it to be absolute and to exist.
                string pin = DevEnv.Get("WTM_CLIENT_KERNEL_EXE");
                r.KernelExe = pin ?? Path.Combine(kernelDir, "bin", "codex.exe");
            }
            if (!string.IsNullOrEmpty(pyrtDir))
            {
                r.PythonExe = Path.Combine(pyrtDir, "python.exe");
                r.ProbeScript = Path.Combine(pyrtDir, "wtm", "sandbox_probe.py");
                r.ReapScript = Path.Combine(pyrtDir, "wtm", "reap.py");
            }
            return r;
        }

        internal static string Missing(ProofRuntime r, bool probe)
        {
            if (r == null)
            {
                return "runtime";
            }
            if (string.IsNullOrEmpty(r.KernelVersion) || !SandboxRig.IsAbsolute(r.KernelDir)
                || !SandboxRig.IsAbsolute(r.KernelExe) || !File.Exists(r.KernelExe))
            {
                return "kernel";
            }
            // Only the script for the requested mode is checked, so a missing reap script does not
            // block a probe run.
            string script = probe ? r.ProbeScript : r.ReapScript;
            if (!SandboxRig.IsAbsolute(r.PythonExe) || !File.Exists(r.PythonExe)
                || !SandboxRig.IsAbsolute(script) || !File.Exists(script))
            {
                return "pyrt";
            }
            return null;
        }

        public string KernelVersion;
        public string KernelDir;
        public string KernelExe;       // <KernelDir>/bin/codex.exe
        public string PyrtDir;
        public string PythonExe;       // <PyrtDir>/python.exe
        public string ProbeScript;     // <PyrtDir>/wtm/sandbox_probe.py
        public string ReapScript;      // <PyrtDir>/wtm/reap.py
    }
}
