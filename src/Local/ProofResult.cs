using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// A sandbox proof verdict (machine.json "proof"): v1, pass, when (Unix ms), the kernel build
    /// it was taken on, and its codes (failed hard checks, info.&lt;id&gt;, probe.*).
    /// </summary>
    public sealed class ProofResult
    {
        public int V = 1;
        public bool Pass;
        public long At;
        public string Kernel;
        public List<string> Codes = new List<string>();
    }
}
