using System;
using System.Linq;
using GalsavanData.DataService.Entities;

namespace Galsavan
{
    /// <summary>
    /// Shows the HTML of a benefit-assessment document.
    /// </summary>
    public partial class PopupBenefitAssessmentFile : PopupBase
    {
        public PopupBenefitAssessmentFileViewModel ViewModel { get; private set; }

        public GalsavanDocument Document { get; private set; }

        public PopupBenefitAssessmentFile(GalsavanDocument document)
        {
            ViewModel = new PopupBenefitAssessmentFileViewModel(this);
            Document = document;
            InitializeComponent();
            Title = document.Title;
            Opened += PopupBenefitAssessmentFile_Opened;
        }

        /// <summary>
        /// The browser takes the HTML only once it is in the visual tree.
        /// </summary>
        private void PopupBenefitAssessmentFile_Opened(object sender, EventArgs e)
        {
            WebBrowser.NavigateToString(Document.Categories.First(category => category.Name == "HTML1").Content ?? "");
        }
    }
}
