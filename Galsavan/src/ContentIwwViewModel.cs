using System.Collections.Generic;
using ObnoNix.Models;
using Telerik.Windows.Controls;
using ObnoNix.Controls;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using ValbeRia.Entities;

namespace Galsavan
{
    /// <summary>
    /// IWW tree of the business unit's BSNR (indication, child indication, molecule), loaded by the
    /// view when it becomes visible; the selected node is shown beside the tree.
    /// </summary>
    public sealed class ContentIwwViewModel : ViewModelBase, IContentViewModel
    {
        public ContentIww View => Singletons.Views.ContentIww;

        IContentView IContentViewModel.View => View;

        private string _Bsnr;
        public string Bsnr
        {
            get { return _Bsnr; }
            set { Set(ref _Bsnr, value); }
        }

        private TreeViewItemBaseCollection _IwwTree;
        public TreeViewItemBaseCollection IwwTree
        {
            get { return _IwwTree; }
            set { Set(ref _IwwTree, value); }
        }

        private Entity _SelectedItem;
        public Entity SelectedItem
        {
            get { return _SelectedItem; }
            set { Set(ref _SelectedItem, value); }
        }

        public bool SetSearchText(string searchText)
        {
            return false;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }
    }
}
