using System.Runtime.InteropServices;

namespace FenviZa.Client.Ui
{
    internal static partial class FileDialogs
    {
        // CLSID_FileOpenDialog (ShObjIdl.h): the shell's common open dialog, cast to IFileDialog.
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCoClass
        {
        }
    }
}
