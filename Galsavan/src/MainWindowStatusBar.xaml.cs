using ObnoNix.Controls;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class MainWindowStatusBar : SubControlBase
    {
        public MainWindowViewModel ViewModel => Singletons.ViewModels.MainWindow;

        public MainWindowStatusBar()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally
                {
                    // The view registers in finally, so the singleton is set even if
                    // InitializeComponent throws.
                    Singletons.Views.MainWindowStatusBar = this;
                }
            });
        }
    }
}
