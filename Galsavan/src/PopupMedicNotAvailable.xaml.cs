namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupMedicNotAvailable.xaml
    /// </summary>
    public partial class PopupMedicNotAvailable : PopupBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupMedicNotAvailable" /> class.
        /// </summary>
        public PopupMedicNotAvailable()
        {
            // Init control
            InitializeComponent();
        }
        #endregion
    }
}
