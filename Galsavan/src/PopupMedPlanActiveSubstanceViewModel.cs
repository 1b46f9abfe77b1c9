/*
 * Edits up to three active substances and three strengths as separate fields, converting each
 * group to and from one multiline string. The Get methods drop entries that are null or that
 * ToNullIfEmpty turns into null, so gaps close up; the Set methods split the text into lines and
 * fill the fields in order.
 */
using ZalvoVel.Extensions;

namespace Galsavan
{
  public sealed class PopupMedPlanActiveSubstanceViewModel :
    ObnoNix.Models.ViewModelBase
  {
    public PopupMedPlanActiveSubstance View
    {
      get;
      private set;
    }

    private string
      _ActiveSubstance1;
    public string ActiveSubstance1
    {
      get { return this._ActiveSubstance1; }
      set { Set(ref this._ActiveSubstance1, value); }
    }

    private string
      _ActiveSubstance2;
    public string ActiveSubstance2
    {
      get { return this._ActiveSubstance2; }
      set { Set(ref this._ActiveSubstance2, value); }
    }

    private string
      _ActiveSubstance3;
    public string ActiveSubstance3
    {
      get { return this._ActiveSubstance3; }
      set { Set(ref this._ActiveSubstance3, value); }
    }

    private string
      _Strength1;
    public string Strength1
    {
      get { return this._Strength1; }
      set { Set(ref this._Strength1, value); }
    }

    private string
      _Strength2;
    public string Strength2
    {
      get { return this._Strength2; }
      set { Set(ref this._Strength2, value); }
    }

    private string
      _Strength3;
    public string Strength3
    {
      get { return this._Strength3; }
      set { Set(ref this._Strength3, value); }
    }

    public PopupMedPlanActiveSubstanceViewModel(PopupMedPlanActiveSubstance view)
    {
      this.View = view;
    }

    public string GetActiveSubstances()
    {
      // Example: fields "A", empty and "C" give a two-line text of A and C, so a round trip
      // through SetActiveSubstances puts C into the second field.
      return
        new[]
        {
          this.ActiveSubstance1?.ToNullIfEmpty(),
          this.ActiveSubstance2?.ToNullIfEmpty(),
          this.ActiveSubstance3?.ToNullIfEmpty()
        }.ExceptNull().AsMultilineString();
    }

    public void SetActiveSubstances(string activeSubstances)
    {
      // A null argument clears all three fields; lines past the third are ignored, and fewer lines
      // leave the remaining fields null.
      var substances = activeSubstances?.SplitToLines();

      this.ActiveSubstance1 = substances != null && substances.Length > 0 ? substances[0] : null;
      this.ActiveSubstance2 = substances != null && substances.Length > 1 ? substances[1] : null;
      this.ActiveSubstance3 = substances != null && substances.Length > 2 ? substances[2] : null;
    }

    public string GetStrengths()
    {
      return
       new[]
       {
          this.Strength1?.ToNullIfEmpty(),
          this.Strength2?.ToNullIfEmpty(),
          this.Strength3?.ToNullIfEmpty()
       }.ExceptNull().AsMultilineString();
    }

    public void SetStrengths(string strengths)
    {
      // Mirrors SetActiveSubstances: null clears all three strengths, missing lines become null
      // and lines from the fourth onward are dropped.
      var strengthLines = strengths?.SplitToLines();
      this.Strength1 = strengthLines != null && strengthLines.Length > 0 ? strengthLines[0] : null;
      this.Strength2 = strengthLines != null && strengthLines.Length > 1 ? strengthLines[1] : null;
      this.Strength3 = strengthLines != null && strengthLines.Length > 2 ? strengthLines[2] : null;
    }
  }
}
