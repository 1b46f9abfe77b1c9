/*
 * Bindable check-list entry holding a Pzn and a Name, each stored through the base Entity Set
 * helper.
 */
using System.Diagnostics;
using ValbeRia.Entities;

namespace Galsavan
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class CheckListItem : Entity
    {
        public string Pzn { get { return _Pzn; } set { Set(ref _Pzn, value); } }
        private string _Pzn;

        public string Name { get { return _Name; } set { Set(ref _Name, value); } }
        private string _Name;
    }
}
