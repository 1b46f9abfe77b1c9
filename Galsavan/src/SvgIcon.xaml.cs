/*
 * A control that renders a named SVG icon in a chosen color through its Image element, which comes
 * from the XAML loaded by InitializeComponent. Icon and Color share one change callback that
 * rebuilds the image source whenever either of them changes. Size has no callback, so changing it
 * never rebuilds the image.
 */
#region Using Directives

using System.Windows;
using System.Windows.Media;
using ObnoNix.Controls;
using ZalvoVel.UI;
using ZalvoVel.Extensions;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows.Controls;

#endregion

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for SvgIcon.xaml
    /// </summary>
    public partial class SvgIcon : ControlBase
    {
        #region DependencyPropertys
        public static readonly DependencyProperty IconProperty = DependencyPropertyEx.Register("Icon",
            new PropertyMetadata(new PropertyChangedCallback(DependencyProperty_Changed)));
        /// <summary>
        /// Defaults to black, so an icon set without a color still renders; changing the color
        /// re-renders using the current Icon.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyPropertyEx.Register("Color",
            new PropertyMetadata(Colors.Black, new PropertyChangedCallback(DependencyProperty_Changed)));

        /// <summary>
        /// Only a default of 16 is given; there is no change callback, so the image source is not
        /// rebuilt when Size changes.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyPropertyEx.Register("Size", new PropertyMetadata(16d));

        public string Icon
        {
            get { return GetValue(() => Icon); }
            set { SetValue(() => Icon, value); }
        }

        public Color Color
        {
            get { return GetValue(() => Color); }
            set { SetValue(() => Color, value); }
        }

        public double Size
        {
            get { return GetValue(() => Size); }
            set { SetValue(() => Size, value); }
        }
        #endregion

        #region Constructor

        public SvgIcon()
        {
            this.InitializeComponent();

        }

        #endregion

        #region Event Handlers

        private static void DependencyProperty_Changed(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var owner = (SvgIcon)d;
            // Reads both current property values, so whichever one changed, the image reflects
            // both. A null Icon clears the source instead of calling SvgImage.
            owner.Image.Source = (owner.Icon != null)
                ? AppResources.SvgImage(owner.Icon, owner.Color)
                : null;
        }
       
        #endregion
    }
 
    
}
