
/*
 * Edits up to four recurring date ranges of a prescription document in a popup. The constructor
 * copies the document's eight dates into the view model, so edits change only the view model until
 * OnSave writes them back. The validation handler checks one range per key and reports the first
 * rule that fails. OnSave counts the ranges that have a from-date, refuses exactly one, and
 * otherwise writes all eight dates, a new RecurringId and the count to the document. OnGetState
 * returns the same eight values in a fixed order.
 */
namespace Galsavan
{
  public partial class PopupRecurringPrescription : EditPopupBase
  {
    public PopupRecurringPrescriptionViewModel ViewModel { get; private set; }


    public PopupRecurringPrescription(PrescriptionDocument document)
    {
      // The view model is filled from the document before InitializeComponent runs.
      ViewModel = new PopupRecurringPrescriptionViewModel(this)
      {
        Document = document,
        DateFrom1 = document.RecurringDateFrom1,
        DateTo1 = document.RecurringDateTo1,
        DateFrom2 = document.RecurringDateFrom2,
        DateTo2 = document.RecurringDateTo2,
        DateFrom3 = document.RecurringDateFrom3,
        DateTo3 = document.RecurringDateTo3,
        DateFrom4 = document.RecurringDateFrom4,
        DateTo4 = document.RecurringDateTo4
      };

      InitializeComponent();
    }


    /// <summary>
    /// For each range, the rules run in a fixed order: a to-date needs a from-date, the range must
    /// pass DateTimeRange, ranges after the first need the previous range's from-date, and the
    /// from-date must be in the future. The first rule that fails sets ErrorMessage and returns.
    /// When all rules pass, ErrorMessage is left unset.
    /// </summary>
    private void PopupRecurringPrescription_Validate(object sender, ValidationEventArgs e)
    {
      switch (e.Key)
      {
        case "Date1":
          if (ViewModel.DateFrom1 == null && ViewModel.DateTo1 != null)
          {
            e.ErrorMessage = "Das von-Datum ist ein Pflichtfeld, wenn das bis-Datum festgelegt wurde";
            return;
          }
          else if (!DataValidation.DateTimeRange(ViewModel.DateFrom1, ViewModel.DateTo1, false))
          {
            e.ErrorMessage = "Datumsbereich ist ungültig";
            return;
          }
          else if (!DataValidation.DateIsFuture(ViewModel.DateFrom1))
          {
            e.ErrorMessage = "Datum muss in der Zukunft liegen";
            return;
          }
          break;

        case "Date2":
          if (ViewModel.DateFrom2 == null && ViewModel.DateTo2 != null)
          {
            e.ErrorMessage = "Das von-Datum ist ein Pflichtfeld, wenn das bis-Datum festgelegt wurde";
            return;
          }
          else if (!DataValidation.DateTimeRange(ViewModel.DateFrom2, ViewModel.DateTo2, false))
          {
            e.ErrorMessage = "Datumsbereich ist ungültig";
            return;
          }
          else if ((ViewModel.DateFrom2 != null || ViewModel.DateTo2 != null) && ViewModel.DateFrom1 == null)
          {
            e.ErrorMessage = "Datumsbereich 1 wurde nicht festgelegt";
            return;
          }
          else if (!DataValidation.DateIsFuture(ViewModel.DateFrom2))
          {
            e.ErrorMessage = "Datum muss in der Zukunft liegen";
            return;
          }
          break;

        case "Date3":
          if (ViewModel.DateFrom3 == null && ViewModel.DateTo3 != null)
          {
            e.ErrorMessage = "Das von-Datum ist ein Pflichtfeld, wenn das bis-Datum festgelegt wurde";
            return;
          }
          else if (!DataValidation.DateTimeRange(ViewModel.DateFrom3, ViewModel.DateTo3, false))
          {
            e.ErrorMessage = "Datumsbereich ist ungültig";
            return;
          }
          else if ((ViewModel.DateFrom3 != null || ViewModel.DateTo3 != null) && ViewModel.DateFrom2 == null)
          {
            e.ErrorMessage = "Datumsbereich 2 wurde nicht festgelegt";
            return;
          }
          else if (!DataValidation.DateIsFuture(ViewModel.DateFrom3))
          {
            e.ErrorMessage = "Datum muss in der Zukunft liegen";
            return;
          }
          break;

        case "Date4":
          if (ViewModel.DateFrom4 == null && ViewModel.DateTo4 != null)
          {
            e.ErrorMessage = "Das von-Datum ist ein Pflichtfeld, wenn das bis-Datum festgelegt wurde";
            return;
          }
          else if (!DataValidation.DateTimeRange(ViewModel.DateFrom4, ViewModel.DateTo4, false))
          {
            e.ErrorMessage = "Datumsbereich ist ungültig";
            return;
          }
          else if ((ViewModel.DateFrom4 != null || ViewModel.DateTo4 != null) && ViewModel.DateFrom3 == null)
          {
            e.ErrorMessage = "Datumsbereich 3 wurde nicht festgelegt";
            return;
          }
          else if (!DataValidation.DateIsFuture(ViewModel.DateFrom4))
          {
            e.ErrorMessage = "Datum muss in der Zukunft liegen";
            return;
          }
          break;

        default:
          // Any key that is not listed here throws, so each key raised by the form needs its own
          // case.
          throw new System.ArgumentException("Validation key '" + e.Key + "' not found.");
      }
    }


    protected override void OnValidate()
    {
      // Focus moves to txtDateFrom1 and then to btnSave, so btnSave holds focus when the method
      // returns.
      txtDateFrom1.Focus();
      btnSave.Focus();
    }


    protected override void OnSave()
    {
      // The old total is kept so it can be restored if the save is refused below.
      var previousTotal = ViewModel.Document.RecurringTotal;
      ViewModel.Document.RecurringTotal = 0;

      // Only from-dates are counted. For example, with DateFrom1 and DateFrom3 set and the others
      // null, the total is 2.
      if (ViewModel.DateFrom1 != null)
        ViewModel.Document.RecurringTotal++;

      if (ViewModel.DateFrom2 != null)
        ViewModel.Document.RecurringTotal++;

      if (ViewModel.DateFrom3 != null)
        ViewModel.Document.RecurringTotal++;

      if (ViewModel.DateFrom4 != null)
        ViewModel.Document.RecurringTotal++;

      // A single range is rejected and no dates are written, and RecurringTotal on the
      // document is put back to its previous value.
      if (ViewModel.Document.RecurringTotal == 1)
      {
        ViewModel.Document.RecurringTotal = previousTotal;
        Dialog.Warning("Mehrfachverordnung", "Bei einer Mehrfachverordnung müssen mindestens zwei Verordnungen festgelegt werden.");
        return;
      }

      // The dates reach the document only after the single-range check has passed.
      ViewModel.Document.RecurringDateFrom1 = ViewModel.DateFrom1;
      ViewModel.Document.RecurringDateTo1 = ViewModel.DateTo1;

      ViewModel.Document.RecurringDateFrom2 = ViewModel.DateFrom2;
      ViewModel.Document.RecurringDateTo2 = ViewModel.DateTo2;

      ViewModel.Document.RecurringDateFrom3 = ViewModel.DateFrom3;
      ViewModel.Document.RecurringDateTo3 = ViewModel.DateTo3;

      ViewModel.Document.RecurringDateFrom4 = ViewModel.DateFrom4;
      ViewModel.Document.RecurringDateTo4 = ViewModel.DateTo4;

      // Each successful save creates a new RecurringId, even when no range is set.
      ViewModel.Document.RecurringId = System.Guid.NewGuid();
      // With no from-dates at all, the count is 0 and is stored as 1.
      if (ViewModel.Document.RecurringTotal == 0)
        ViewModel.Document.RecurringTotal = 1;

      Close();
    }


    protected override System.Collections.IEnumerable OnGetState()
    {
      // Values come in pairs, From before To, for ranges 1 to 4.
      yield return ViewModel.DateFrom1;
      yield return ViewModel.DateTo1;
      yield return ViewModel.DateFrom2;
      yield return ViewModel.DateTo2;
      yield return ViewModel.DateFrom3;
      yield return ViewModel.DateTo3;
      yield return ViewModel.DateFrom4;
      yield return ViewModel.DateTo4;
    }
  }
}
