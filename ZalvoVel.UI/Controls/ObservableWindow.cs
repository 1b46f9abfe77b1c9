using System.Windows;

namespace ZalvoVel.UI.Controls
{
    /// <summary>
    /// Window base of the plain windows; they bind to their view models, so it adds nothing to Window.
    /// </summary>
    public class ObservableWindow : Window
    {
    }
}
