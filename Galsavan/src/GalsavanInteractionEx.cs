/*
 * Wraps an interaction record for display in a WPF view, adding selection and translucency state
 * plus severity-based brushes. Selection drives line thickness and translucency drives opacity.
 * The constructor fills the wrapper from an existing GalsavanInteraction through
 * CSharp.ConvertObject, so SeverityId and the product ids come from that record. Each state setter
 * also raises change for the derived property it feeds. InteractionProductItem carries one
 * product's id, name and selection flags, with the same translucency-to-opacity rule.
 */
using System.Windows.Media;
using ObnoNix.UI;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    public class GalsavanInteractionEx : GalsavanInteraction
    {
        public string ProductName1 { get; set; }
        public string ProductName2 { get; set; }

        /// <summary>
        /// Also raises LineThickness, because that getter has no setter of its own and bound views
        /// would otherwise keep the old width.
        /// </summary>
        public bool IsSelected { get { return _IsSelected; } set { Set(ref _IsSelected, value); RaisePropertyChanged(nameof(LineThickness)); } }
        private bool _IsSelected;

        public bool IsTranslucent { get { return _IsTranslucent; } set { Set(ref _IsTranslucent, value); RaisePropertyChanged(nameof(Opacity)); } }
        private bool _IsTranslucent;

        /// <summary>
        /// A new brush is built on each read from the current SeverityId.
        /// </summary>
        public Brush SeverityColor { get { return GetSeverityColor(SeverityId); } }
        public Brush SeverityTextColor { get { return GetSeverityTextColor(SeverityId); } }

        public double LineThickness { get { return IsSelected ? 4 : 2; } }
        public double Opacity { get { return IsTranslucent ? 0.3 : 1; } }

        public GalsavanInteractionEx(GalsavanInteraction interaction) { CSharp.ConvertObject(interaction, this); }

        /// <summary>
        /// True when productId matches either side of the interaction, ProductId1 or ProductId2.
        /// </summary>
        public bool HasProductId(int productId) { return productId.EqualsAny(ProductId1, ProductId2); }

        public static Brush GetSeverityColor(GalsavanInteractionSeverity severity)
        {
            switch (severity)
            {
                case GalsavanInteractionSeverity.NoInfo: return new SolidColorBrush(GalsavanColors.GreenD1);
                case GalsavanInteractionSeverity.Contraindicated: return new SolidColorBrush(GalsavanColors.Red);
                case GalsavanInteractionSeverity.Severe: return new SolidColorBrush(GalsavanColors.Red);
                case GalsavanInteractionSeverity.Interaction: return new SolidColorBrush(GalsavanColors.Orange);
                // Any severity not listed above falls back to yellow.
                default: return new SolidColorBrush(GalsavanColors.Yellow);
            }
        }

        /// <summary>
        /// White text is returned for the severities that get green or red backgrounds; Interaction
        /// (orange) and the yellow default get black.
        /// </summary>
        public static Brush GetSeverityTextColor(GalsavanInteractionSeverity severity)
        {
            switch (severity)
            {
                case GalsavanInteractionSeverity.NoInfo: return Brushes.White;
                case GalsavanInteractionSeverity.Contraindicated: return Brushes.White;
                case GalsavanInteractionSeverity.Severe: return Brushes.White;
                default: return Brushes.Black;
            }
        }
    }

    public class InteractionProductItem : ObservableObject
    {
        public int ProductId { get { return _ProductId; } set { Set(ref _ProductId, value); } }
        private int _ProductId;

        public string ProductName { get { return _ProductName; } set { Set(ref _ProductName, value); } }
        private string _ProductName;

        public bool IsSelected { get { return _IsSelected; } set { Set(ref _IsSelected, value); } }
        private bool _IsSelected;

        public bool IsSelectedMain { get { return _IsSelectedMain; } set { Set(ref _IsSelectedMain, value); } }
        private bool _IsSelectedMain;

        /// <summary>
        /// Raises Opacity as well, so bindings to the computed value refresh.
        /// </summary>
        public bool IsTranslucent { get { return _IsTranslucent; } set { Set(ref _IsTranslucent, value); RaisePropertyChanged(nameof(Opacity)); } }
        private bool _IsTranslucent;

        public double Opacity { get { return IsTranslucent ? 0.3 : 1; } }

        public InteractionProductItem(int productId, string productName)
        {
            ProductId = productId;
            ProductName = productName;
        }
    }
}
