using System.Windows.Controls;
using ObnoNix.Controls;

namespace Galsavan.Care
{
    /// <summary>
    /// View for content order.
    /// </summary>
    public partial class ContentOrder : SubControlBase
    {
        /// <summary>
        /// Gets or sets the view model of the control.
        /// </summary>
        public ContentOrderViewModel ViewModel { get; set; }

        /// <summary>
        /// Initializes a new instance of the ContentOrder class.
        /// </summary>
        public ContentOrder()
        {
            // ViewModel is a plain property without change notification, so it is assigned before
            // InitializeComponent loads the XAML.
            this.ViewModel = new ContentOrderViewModel(this);
            InitializeComponent();
        }

        /// <summary>
        /// Scroll down one line.
        /// </summary>
        public void ScrollDown()
        {

        }

        /// <summary>
        /// Scroll down one page.
        /// </summary>
        public void ScrollPageDown()
        {

        }

        /// <summary>
        /// Scroll up one page.
        /// </summary>
        public void ScrollPageUp()
        {

        }

        /// <summary>
        /// Scroll up one line.
        /// </summary>
        public void ScrollUp()
        {

        }
    }
}
