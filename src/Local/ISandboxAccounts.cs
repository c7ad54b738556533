using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    /// <summary>Reads the kernel's sandbox accounts; never throws.</summary>
    public interface ISandboxAccounts
    {
        IList<SandboxAccountState> Query();
    }
}
