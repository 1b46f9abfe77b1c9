// Stand-in for Telerik UI for WPF documents: the PDF viewer and the HTML/PDF format providers. No
// document is laid out or drawn: the stand-ins keep the bytes they are given and hand them on.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.Fixed.UI;

namespace Telerik.Windows.Documents.Fixed
{
    /// <summary>
    /// Reads the whole stream at once; Loaded is raised on the creating thread's dispatcher, after
    /// the caller has had the chance to subscribe.
    /// </summary>
    public class PdfDocumentSource
    {
        public PdfDocumentSource(Stream stream)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Data = copy.ToArray();
            }
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Loaded?.Invoke(this, EventArgs.Empty)));
        }

        public event EventHandler Loaded;

        internal byte[] Data { get; }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
    }
}

namespace Telerik.Windows.Documents.Fixed.UI
{
    public enum FixedDocumentViewerMode
    {
        Pan,
        TextSelection
    }
}

namespace Telerik.Windows.Controls.FixedDocumentViewersUI.Dialogs
{
    public class FindDialog : UserControl
    {
    }
}

namespace Telerik.Windows.Controls
{
    public class CommandDescriptor
    {
        internal CommandDescriptor(Action execute, Func<bool> canExecute)
        {
            Command = new DescriptorCommand(execute, canExecute);
        }

        public ICommand Command { get; }

        private sealed class DescriptorCommand : ICommand
        {
            private readonly Action _Execute;
            private readonly Func<bool> _CanExecute;

            public DescriptorCommand(Action execute, Func<bool> canExecute)
            {
                _Execute = execute;
                _CanExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter)
            {
                return _CanExecute();
            }

            public void Execute(object parameter)
            {
                if (_CanExecute())
                    _Execute();
            }
        }
    }

    public class FixedDocumentViewerCommandDescriptors
    {
        internal FixedDocumentViewerCommandDescriptors(RadPdfViewer viewer)
        {
            PrintCommandDescriptor = new CommandDescriptor(viewer.Print, () => viewer.DocumentSource != null);
            ZoomInCommandDescriptor = new CommandDescriptor(() => viewer.ScaleFactor *= 1.25, () => viewer.DocumentSource != null);
            ZoomOutCommandDescriptor = new CommandDescriptor(() => viewer.ScaleFactor /= 1.25, () => viewer.DocumentSource != null);
            // Searching needs the laid-out text, which the stand-in does not have.
            ShowFindDialogCommandDescriptor = new CommandDescriptor(() => { }, () => false);
        }

        public CommandDescriptor PrintCommandDescriptor { get; }

        public CommandDescriptor ZoomInCommandDescriptor { get; }

        public CommandDescriptor ZoomOutCommandDescriptor { get; }

        public CommandDescriptor ShowFindDialogCommandDescriptor { get; }
    }

    /// <summary>
    /// Holds a PdfDocumentSource without drawing it. Printing hands the document's bytes to the
    /// program that Windows registers for printing files of that kind.
    /// </summary>
    public class RadPdfViewer : Control
    {
        public static readonly DependencyProperty DocumentSourceProperty =
            DependencyProperty.Register("DocumentSource", typeof(PdfDocumentSource), typeof(RadPdfViewer), new PropertyMetadata(null, DocumentSourceProperty_Changed));

        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register("Mode", typeof(FixedDocumentViewerMode), typeof(RadPdfViewer), new PropertyMetadata(FixedDocumentViewerMode.Pan));

        public static readonly DependencyProperty ScaleFactorProperty =
            DependencyProperty.Register("ScaleFactor", typeof(double), typeof(RadPdfViewer), new PropertyMetadata(1.0));

        public RadPdfViewer()
        {
            CommandDescriptors = new FixedDocumentViewerCommandDescriptors(this);
        }

        public PdfDocumentSource DocumentSource
        {
            get { return (PdfDocumentSource)GetValue(DocumentSourceProperty); }
            set { SetValue(DocumentSourceProperty, value); }
        }

        public FixedDocumentViewerMode Mode
        {
            get { return (FixedDocumentViewerMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public double ScaleFactor
        {
            get { return (double)GetValue(ScaleFactorProperty); }
            set { SetValue(ScaleFactorProperty, value); }
        }

        public FixedDocumentViewerCommandDescriptors CommandDescriptors { get; }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public void FitToWidth()
        {
            ScaleFactor = 1.0;
        }

        /// <summary>
        /// Writes the bytes to a temporary file (.pdf when they start with "%PDF", else .html) and
        /// starts the shell's print verb on it.
        /// </summary>
        internal void Print()
        {
            byte[] data = DocumentSource.Data;
            bool isPdf = data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4) == "%PDF";
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (isPdf ? ".pdf" : ".html"));
            File.WriteAllBytes(path, data);
            Process.Start(new ProcessStartInfo(path) { Verb = "print", UseShellExecute = true });
        }

        private static void DocumentSourceProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadPdfViewer viewer = (RadPdfViewer)d;
            viewer.DocumentChanged?.Invoke(viewer, new DocumentChangedEventArgs());
        }
    }
}

namespace Telerik.Windows.Documents.Layout
{
    public struct Padding
    {
        public Padding(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }
    }
}

namespace Telerik.Windows.Documents.Model
{
    /// <summary>
    /// The imported document, kept as the bytes it was imported from.
    /// </summary>
    public class RadDocument
    {
        internal RadDocument(byte[] content)
        {
            Content = content;
        }

        public Telerik.Windows.Documents.Layout.Padding SectionDefaultPageMargin { get; set; }

        internal byte[] Content { get; }
    }
}

namespace Telerik.Windows.Documents.FormatProviders.Html
{
    public class HtmlFormatProvider
    {
        public Telerik.Windows.Documents.Model.RadDocument Import(string html)
        {
            return new Telerik.Windows.Documents.Model.RadDocument(Encoding.UTF8.GetBytes(html ?? ""));
        }
    }
}

namespace Telerik.Windows.Documents.FormatProviders.Pdf
{
    public enum PdfImagesCompressionMode
    {
        Automatic,
        Deflate
    }

    public class PdfExportSettings
    {
        public PdfImagesCompressionMode ImagesCompressionMode { get; set; }

        public int ImagesDeflaterCompressionLevel { get; set; } = 6;
    }

    /// <summary>
    /// Without a layout engine the export hands back the document's bytes unchanged.
    /// </summary>
    public class PdfFormatProvider
    {
        public PdfExportSettings ExportSettings { get; } = new PdfExportSettings();

        public byte[] Export(Telerik.Windows.Documents.Model.RadDocument document)
        {
            return (byte[])document.Content.Clone();
        }
    }
}
