/*
 * Holds the PopupBenefitAssessmentFile view passed to its constructor and exposes it read-only
 * through View; it adds no other state or commands.
 */
using ObnoNix;
using ObnoNix.Converters;
using ObnoNix.Models;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace Galsavan
{
  public sealed class PopupBenefitAssessmentFileViewModel :
    ViewModelBase
  {
    public PopupBenefitAssessmentFile View
    {
      get;
      private set;
    }

    public PopupBenefitAssessmentFileViewModel(PopupBenefitAssessmentFile view)
    {
      this.View = view;
    }
  }
}
