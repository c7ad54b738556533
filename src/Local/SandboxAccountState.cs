/*
 * Holds plain public fields describing a sandbox account's state, with no logic of its own.
 */
namespace FenviZa.Client.Local
{
    public sealed class SandboxAccountState
    {
        public string Name;
        public bool Exists;
        public int Rc;
        public long PwdSetUtc;
        public long LastLogonUtc;

        public SandboxAccountState()
        {
        }
    }
}
