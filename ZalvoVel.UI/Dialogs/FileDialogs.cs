using Microsoft.Win32;

namespace ZalvoVel.UI.Dialogs
{
    /// <summary>
    /// The Windows file dialogs; a cancelled dialog gives null.
    /// </summary>
    public static class FileDialogs
    {
        public static string Save(string fileName, string extension = null)
        {
            SaveFileDialog dialog = new SaveFileDialog { FileName = fileName };

            if (!string.IsNullOrEmpty(extension))
            {
                dialog.DefaultExt = extension;
                dialog.AddExtension = true;
                // The extension is expected without a dot. For example, "pdf" gives "PDF-Dateien
                // (*.pdf)|*.pdf|Alle Dateien (*.*)|*.*".
                dialog.Filter = extension.ToUpperInvariant() + "-Dateien (*." + extension + ")|*." + extension + "|Alle Dateien (*.*)|*.*";
            }

            // ShowDialog returns bool?, so both false and null end as null.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static string Open(string filter = null)
        {
            // Without a filter every file can be chosen.
            OpenFileDialog dialog = new OpenFileDialog { Filter = filter ?? "Alle Dateien (*.*)|*.*" };

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
