using System.Windows;

namespace ZalvoVel.UI.Dialogs
{
    /// <summary>
    /// Plain Windows message boxes for messages outside the application's own dialogs.
    /// </summary>
    public static class MessageBoxes
    {
        public static void Warning(string message)
        {
            MessageBox.Show(message, "Warnung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
