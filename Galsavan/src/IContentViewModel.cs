/*
 * Exposes a view, accepts search text with a bool result, and lists or removes SearchTag items.
 */
using System.Collections.Generic;

namespace Galsavan
{
    public interface IContentViewModel
    {
        IContentView View { get; }

        bool SetSearchText(string searchText);

        IEnumerable<SearchTag> GetSearchTags();

        void RemoveSearchTag(SearchTag tag);
    }
}
