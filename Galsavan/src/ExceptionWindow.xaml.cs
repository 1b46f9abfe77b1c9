using System.ComponentModel;
using System.Windows;
using ObnoNix.Controls;

namespace Galsavan
{
    /// <summary>
    /// Shows an unhandled exception. Closing only hides it, so it can be shown again.
    /// </summary>
    public partial class ExceptionWindow : WindowBase
    {
        public ExceptionWindowViewModel ViewModel => Singletons.ViewModels.ExceptionWindow;

        public ExceptionWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
