/*
 * Holds five optional values of a medication plan entry for editing in a popup: recorded,
 * last-change and end dates, a comment, and a nullable historicized flag. SetValues copies them
 * from a GalsavanMedPlanBlockEntry into the bindable properties. GetValues writes the current
 * values back to the same Emp-prefixed members. A caller loads with SetValues before showing the
 * popup and calls GetValues to apply the edits.
 */
using System;
using ObnoNix.Models;
using GalsavanData.DataService.Entities;
using ZalvoVel.UI;
using Galsavan.Models;
using ZalvoVel.Extensions;

namespace Galsavan
{
    public class PopupMedPlanEmpMedicationEntryViewModel : ViewModelBase
    {
        private DateTime? _RecordedDate;
        private DateTime? _LastChangeDate;
        private DateTime? _EndDate;
        private string _Comment;
        private bool? _Historicized;

        public PopupMedPlanEmpMedicationEntry View { get; private set; }

        public PopupMedPlanEmpMedicationEntryViewModel(PopupMedPlanEmpMedicationEntry view)
        {
            View = view;
        }

        public DateTime? RecordedDate
        {
            get { return _RecordedDate; }
            set { Set(ref _RecordedDate, value); }
        }

        public DateTime? LastChangeDate
        {
            get { return _LastChangeDate; }
            set { Set(ref _LastChangeDate, value); }
        }

        public DateTime? EndDate
        {
            get { return _EndDate; }
            set { Set(ref _EndDate, value); }
        }

        public string Comment
        {
            get { return _Comment; }
            set { Set(ref _Comment, value); }
        }

        /// <summary>
        /// A nullable bool, so null, true and false all pass between the entry and the popup
        /// unchanged.
        /// </summary>
        public bool? Historicized
        {
            get { return _Historicized; }
            set { Set(ref _Historicized, value); }
        }

        public void SetValues(GalsavanMedPlanBlockEntry p)
        {
            RecordedDate = p.EmpRecordedDate;
            LastChangeDate = p.EmpLastChangeDate;
            EndDate = p.EmpEndDate;
            Comment = p.EmpComment;
            Historicized = p.EmpHistoricized;
        }

        /// <summary>
        /// All five entry members are overwritten, nulls included. If SetValues was never called,
        /// the entry receives nulls for the dates and comment unless the properties were set some
        /// other way.
        /// </summary>
        public void GetValues(GalsavanMedPlanBlockEntry p)
        {
            p.EmpRecordedDate = RecordedDate;
            p.EmpLastChangeDate = LastChangeDate;
            p.EmpEndDate = EndDate;
            p.EmpComment = Comment;
            p.EmpHistoricized = Historicized;
        }
    }
}
