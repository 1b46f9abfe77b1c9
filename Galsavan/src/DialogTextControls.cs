using System.Windows;

namespace Galsavan
{
    public sealed class DialogTextBlock : DialogControl
    {
        private string _Text;
        /// <summary>
        /// default(Thickness) is zero on all sides, so there is no border thickness unless one is
        /// given.
        /// </summary>
        private Thickness _BorderThickness;

        public DialogTextBlock()
        {
        }

        /// <summary>
        /// Each constructor chains to the shorter one, so Text is set before Margin and
        /// BorderThickness.
        /// </summary>
        public DialogTextBlock(string text) : this()
        {
            Text = text;
        }

        public DialogTextBlock(string text, Thickness margin) : this(text)
        {
            Margin = margin;
        }

        public DialogTextBlock(string text, Thickness margin, Thickness borderThickness) : this(text, margin)
        {
            BorderThickness = borderThickness;
        }

        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        public Thickness BorderThickness
        {
            get => _BorderThickness;
            set => Set(ref _BorderThickness, value);
        }
    }

    public sealed class DialogTextBox : DialogControl
    {
        private string _Text;
        private string _Watermark;
        private int _MaxLength;
        /// <summary>
        /// Starts at 1, so a new text box is single-line until MaxLines is raised.
        /// </summary>
        private int _MaxLines = 1;

        public DialogTextBox()
        {
        }

        public DialogTextBox(string text, string watermark) : this()
        {
            Text = text;
            Watermark = watermark;
        }

        public DialogTextBox(string text, string watermark, Thickness margin) : this(text, watermark)
        {
            Margin = margin;
        }

        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        public string Watermark
        {
            get => _Watermark;
            set => Set(ref _Watermark, value);
        }

        /// <summary>
        /// 0 allows any length.
        /// </summary>
        public int MaxLength
        {
            get => _MaxLength;
            set => Set(ref _MaxLength, value);
        }

        /// <summary>
        /// More than one line accepts line breaks.
        /// </summary>
        public int MaxLines
        {
            get => _MaxLines;
            set => Set(ref _MaxLines, value);
        }
    }

    /// <summary>
    /// The button a dialog was closed with; Dialog.Show returns null for a cancelled dialog.
    /// </summary>
    public sealed class DialogResult
    {
        /// <summary>
        /// Built only for a button that is not a cancel button; Dialog is the dialog that was on
        /// top when it was clicked.
        /// </summary>
        public DialogResult(Dialog dialog, DialogButton button)
        {
            Dialog = dialog;
            Button = button;
        }

        public Dialog Dialog { get; }

        public DialogButton Button { get; }
    }
}
