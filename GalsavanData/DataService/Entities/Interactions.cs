using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Nothing here orders the two ids, so one pair may appear as (A, B) or (B, A). An unset id
    /// reads 0.
    /// </summary>
    public class GalsavanInteraction : Entity
    {
        private int _ProductId1;
        public int ProductId1 { get => _ProductId1; set => Set(ref _ProductId1, value); }

        private int _ProductId2;
        public int ProductId2 { get => _ProductId2; set => Set(ref _ProductId2, value); }

        private GalsavanInteractionSeverity _SeverityId;
        public GalsavanInteractionSeverity SeverityId { get => _SeverityId; set => Set(ref _SeverityId, value); }

        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private string _Text;
        public string Text { get => _Text; set => Set(ref _Text, value); }
    }
}
