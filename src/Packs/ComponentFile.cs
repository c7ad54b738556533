namespace FenviZa.Client.Packs
{
    /// <summary>
    /// One file of a component, as listed in its integrity metadata.
    /// </summary>
    public sealed class ComponentFile
    {
        /// <summary>
        /// Plain data holder; no field is validated or normalised in this class.
        /// </summary>
        public string Path;     // relative path of the file
        public string Sha256;   // hex SHA-256 of the file
        public long Size;
        public bool Exec;       // an executable
    }
}
