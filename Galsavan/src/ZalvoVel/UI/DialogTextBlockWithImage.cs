/*
 * A dialog element that shows text with an image. It carries the image source as a string, the
 * image width and height, and a border thickness. Every property raises change notifications
 * through the base Set method.
 */
using System.Diagnostics;
using System.Windows;
using ZalvoVel.Text;
using Galsavan;

namespace ZalvoVel.UI
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class DialogTextBlockWithImage : DialogControl
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string DebuggerDisplay
            => CSharp.DebuggerDisplay<DialogTextBlockWithImage>("Text = {0}", new QuotedString(this.Text));

        private string _Text;

        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        /// <summary>
        /// Defaults to a zero Thickness, so no border is drawn unless a constructor or setter
        /// supplies one.
        /// </summary>
        private Thickness _BorderThickness;

        public Thickness BorderThickness
        {
            get => _BorderThickness;
            set => Set(ref _BorderThickness, value);
        }

        /// <summary>
        /// Kept as a string and not as an image object; turning it into an image is left to
        /// whatever displays the element.
        /// </summary>
        private string _ImageSource;

        public string ImageSource
        {
            get => _ImageSource;
            set => Set(ref _ImageSource, value);
        }

        /// <summary>
        /// Left at 0, not NaN, when the text-only constructor is used, so a binding to an element's
        /// Width would give the image no width until a size is set.
        /// </summary>
        private double _ImageWidth;

        public double ImageWidth
        {
            get => _ImageWidth;
            set => Set(ref _ImageWidth, value);
        }

        private double _ImageHeight;

        public double ImageHeight
        {
            get => _ImageHeight;
            set => Set(ref _ImageHeight, value);
        }

        public DialogTextBlockWithImage()
        {
        }

        public DialogTextBlockWithImage(
            string text
        )
            : this()
        {
            this.Text = text;
        }

        /// <summary>
        /// The overloads chain from shortest to longest, so Text is set first, then the image
        /// values, the margin and finally the border.
        /// </summary>
        public DialogTextBlockWithImage(
            string text,
            string imageSource,
            double imageWidth,
            double imageHeight
        )
            : this(text)
        {
            this.ImageSource = imageSource;
            this.ImageWidth = imageWidth;
            this.ImageHeight = imageHeight;
        }

        public DialogTextBlockWithImage(
            string text,
            string imageSource,
            double imageWidth,
            double imageHeight,
            Thickness margin
        )
            : this(text, imageSource, imageWidth, imageHeight)
        {
            this.Margin = margin;
        }

        public DialogTextBlockWithImage(
            string text,
            string imageSource,
            double imageWidth,
            double imageHeight,
            Thickness margin,
            Thickness borderThickness
        )
            : this(text, imageSource, imageWidth, imageHeight, margin)
        {
            this.BorderThickness = borderThickness;
        }
    }
}
