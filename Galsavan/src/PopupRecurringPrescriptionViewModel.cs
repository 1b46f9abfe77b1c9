/*
 * Edits up to four from/to date ranges of a recurring prescription, each readable both as a
 * calendar date and as a day offset from today. Setting a date recomputes its matching offset, and
 * setting an offset recomputes its date, so the view can bind to either form. Two guard flags
 * break the mutual update: the setter that starts a sync raises the opposite flag while it assigns
 * the paired property, so that property's setter does not sync back. The prescription document is
 * held alongside for binding.
 */
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupRecurringPrescriptionViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// IsUpdatingDates is true while an offset setter writes a date, and IsUpdatingOffsets is
        /// true while a date setter writes an offset. Without them, each pair of setters would
        /// re-enter the other.
        /// </summary>
        private bool IsUpdatingDates;
        private bool IsUpdatingOffsets;

        private PrescriptionDocument _Document;

        private System.DateTime? _DateFrom1;
        private System.DateTime? _DateTo1;
        private System.DateTime? _DateFrom2;
        private System.DateTime? _DateTo2;
        private System.DateTime? _DateFrom3;
        private System.DateTime? _DateTo3;
        private System.DateTime? _DateFrom4;
        private System.DateTime? _DateTo4;

        private int? _OffsetFrom1;
        private int? _OffsetTo1;
        private int? _OffsetFrom2;
        private int? _OffsetTo2;
        private int? _OffsetFrom3;
        private int? _OffsetTo3;
        private int? _OffsetFrom4;
        private int? _OffsetTo4;

        #endregion

        #region Properties

        public PopupRecurringPrescription View { get; private set; }

        public PrescriptionDocument Document
        {
            get { return _Document; }
            set { Set(ref _Document, value); }
        }

        /// <summary>
        /// Example: if DateFrom1 is set to ten days after today, OffsetFrom1 becomes 10. Clearing
        /// DateFrom1 to null clears OffsetFrom1 too. The same pattern repeats for all eight date
        /// setters.
        /// </summary>
        public System.DateTime? DateFrom1 { get => _DateFrom1; set { Set(ref _DateFrom1, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetFrom1 = ConvertDateToOffset(DateFrom1); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateTo1 { get => _DateTo1; set { Set(ref _DateTo1, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetTo1 = ConvertDateToOffset(DateTo1); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateFrom2 { get => _DateFrom2; set { Set(ref _DateFrom2, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetFrom2 = ConvertDateToOffset(DateFrom2); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateTo2 { get => _DateTo2; set { Set(ref _DateTo2, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetTo2 = ConvertDateToOffset(DateTo2); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateFrom3 { get => _DateFrom3; set { Set(ref _DateFrom3, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetFrom3 = ConvertDateToOffset(DateFrom3); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateTo3 { get => _DateTo3; set { Set(ref _DateTo3, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetTo3 = ConvertDateToOffset(DateTo3); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateFrom4 { get => _DateFrom4; set { Set(ref _DateFrom4, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetFrom4 = ConvertDateToOffset(DateFrom4); IsUpdatingOffsets = false; } } }
        public System.DateTime? DateTo4 { get => _DateTo4; set { Set(ref _DateTo4, value); if (!IsUpdatingDates) { IsUpdatingOffsets = true; OffsetTo4 = ConvertDateToOffset(DateTo4); IsUpdatingOffsets = false; } } }

        /// <summary>
        /// Example: setting OffsetFrom1 to -3 sets DateFrom1 to midnight three days before today.
        /// The guard keeps DateFrom1's setter from recomputing the offset.
        /// </summary>
        public int? OffsetFrom1 { get => _OffsetFrom1; set { Set(ref _OffsetFrom1, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateFrom1 = ConvertOffsetToDate(OffsetFrom1); IsUpdatingDates = false; } } }
        public int? OffsetTo1 { get => _OffsetTo1; set { Set(ref _OffsetTo1, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateTo1 = ConvertOffsetToDate(OffsetTo1); IsUpdatingDates = false; } } }
        public int? OffsetFrom2 { get => _OffsetFrom2; set { Set(ref _OffsetFrom2, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateFrom2 = ConvertOffsetToDate(OffsetFrom2); IsUpdatingDates = false; } } }
        public int? OffsetTo2 { get => _OffsetTo2; set { Set(ref _OffsetTo2, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateTo2 = ConvertOffsetToDate(OffsetTo2); IsUpdatingDates = false; } } }
        public int? OffsetFrom3 { get => _OffsetFrom3; set { Set(ref _OffsetFrom3, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateFrom3 = ConvertOffsetToDate(OffsetFrom3); IsUpdatingDates = false; } } }
        public int? OffsetTo3 { get => _OffsetTo3; set { Set(ref _OffsetTo3, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateTo3 = ConvertOffsetToDate(OffsetTo3); IsUpdatingDates = false; } } }
        public int? OffsetFrom4 { get => _OffsetFrom4; set { Set(ref _OffsetFrom4, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateFrom4 = ConvertOffsetToDate(OffsetFrom4); IsUpdatingDates = false; } } }
        public int? OffsetTo4 { get => _OffsetTo4; set { Set(ref _OffsetTo4, value); if (!IsUpdatingOffsets) { IsUpdatingDates = true; DateTo4 = ConvertOffsetToDate(OffsetTo4); IsUpdatingDates = false; } } }
        #endregion

        #region Constructors

        public PopupRecurringPrescriptionViewModel(PopupRecurringPrescription view)
        {
            View = view;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// The double-to-int cast truncates toward zero, so a date 2.5 days ahead gives 2, and one
        /// 1.5 days back gives -1. Today is read on every call, so offsets are relative to the day
        /// the setter runs.
        /// </summary>
        private int? ConvertDateToOffset(System.DateTime? date) => !date.HasValue ? null : (int?)(date.Value - System.DateTime.Today).TotalDays;
        /// <summary>
        /// Null passes through as null. A value yields midnight of the target day because Today has
        /// no time part, so such a date converts back to the same offset.
        /// </summary>
        private System.DateTime? ConvertOffsetToDate(int? offset) => !offset.HasValue ? null : (System.DateTime?)System.DateTime.Today.AddDays(offset.Value);
        #endregion
    }
}
