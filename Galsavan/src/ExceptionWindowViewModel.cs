using System;
using ObnoNix.Models;

namespace Galsavan
{
    public sealed class ExceptionWindowViewModel : ViewModelBase
    {
        private string _Message;
        private string _Details;

        public string Message
        {
            get => _Message;
            private set => Set(ref _Message, value);
        }

        public string Details
        {
            get => _Details;
            private set => Set(ref _Details, value);
        }

        /// <summary>
        /// Shows the exception in the exception window, in front of the main window.
        /// </summary>
        public void Show(Exception exception)
        {
            Message = $"In {App.ProductName} ist ein unerwarteter Fehler aufgetreten: {exception.Message}";
            Details = exception.ToString();
            // The window is created once and reused; a later exception replaces the text in the
            // same window.
            ExceptionWindow window = Singletons.Views.ExceptionWindow ??= new ExceptionWindow();
            if (Singletons.Views.MainWindow is { IsVisible: true } mainWindow)
            {
                // WPF refuses an Owner that has not been shown yet, so the owner is set only while
                // the main window is visible.
                window.Owner = mainWindow;
            }
            window.Show();
            // Activate also brings an already open window to the front.
            window.Activate();
        }
    }
}
