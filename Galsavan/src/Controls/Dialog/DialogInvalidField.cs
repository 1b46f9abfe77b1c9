/*
 * A dialog entry that wraps an InvalidField together with two width settings kept as strings. Each
 * setter passes through the base Set helper with the property's name. The constructors chain from
 * the fewest arguments upward, so every value given to them goes through those setters.
 */
using System.Diagnostics;
using Galsavan.Controls;

namespace Galsavan.Controls.Dialog
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class DialogInvalidField : DialogControl
    {
        private InvalidField _Field;
        private string _DescriptionWidth;
        private string _RemarkWidth;

        public InvalidField Field { get { return _Field; } set { Set(ref _Field, value, "Field"); } }
        public string DescriptionWidth { get { return _DescriptionWidth; } set { Set(ref _DescriptionWidth, value, "DescriptionWidth"); } }
        public string RemarkWidth { get { return _RemarkWidth; } set { Set(ref _RemarkWidth, value, "RemarkWidth"); } }

        public DialogInvalidField() { }
        public DialogInvalidField(InvalidField field) : this() { Field = field; }
        public DialogInvalidField(InvalidField field, string descriptionWidth, string remarkWidth) : this(field) { DescriptionWidth = descriptionWidth; RemarkWidth = remarkWidth; }
    }
}
