/*
 * Popup for editing an active substance in the medication plan, backed by its view model; saving
 * closes it and raises Saved.
 */
namespace Galsavan
{
    /// <summary>
    /// Interaktionslogik für PopupMedPlanActiveSubstance.xaml
    /// </summary>
    public partial class PopupMedPlanActiveSubstance : EditPopupBase
    {
        #region Properties



        public PopupMedPlanActiveSubstanceViewModel ViewModel { get; private set; }



        #endregion



        #region Constructor/Destructor



        public PopupMedPlanActiveSubstance()
        {
            ViewModel = new PopupMedPlanActiveSubstanceViewModel(this);

            InitializeComponent();
        }



        #endregion



        #region Methods


        protected override void OnSave()
        {
            // Close runs first, so handlers of the Saved event see an already closed popup.
            Close();
            RaiseSaved();
        }



        #endregion
    }
}
