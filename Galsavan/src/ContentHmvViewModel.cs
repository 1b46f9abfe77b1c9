using System.Collections.Generic;
using System.Linq;
using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using Telerik.Windows.Controls;
using ObnoNix.Controls;
using GalsavanData.DataService;
using ValbeRia.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Medical aids catalogue (group, place, subgroup, type): the tree is loaded by the view when it
    /// is first shown; an aid product or a product group is prescribed onto an aids form.
    /// </summary>
    public sealed class ContentHmvViewModel : ViewModelBase, IContentViewModel
    {
        #region Properties

        public ContentHmv View => Singletons.Views.ContentHmv;

        IContentView IContentViewModel.View => View;

        public Command<GalsavanHmvProduct> PrescriptionCommand
        {
            get { return RegisterCommand(() => PrescriptionCommand, () => new Command<GalsavanHmvProduct>(PrescriptionCommand_Execute)); }
        }

        public Command<GalsavanHaevgAuxiliaryType> PrescriptionTypeCommand
        {
            get { return RegisterCommand(() => PrescriptionTypeCommand, () => new Command<GalsavanHaevgAuxiliaryType>(PrescriptionTypeCommand_Execute)); }
        }

        private TreeViewItemBaseCollection _HmvTree;
        public TreeViewItemBaseCollection HmvTree
        {
            get { return _HmvTree; }
            set { Set(ref _HmvTree, value); }
        }

        private Entity _SelectedItem;
        public Entity SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                Set(ref _SelectedItem, value);
                SelectedType = value as GalsavanHaevgAuxiliaryType;
            }
        }

        private GalsavanHaevgAuxiliaryType _SelectedType;
        public GalsavanHaevgAuxiliaryType SelectedType
        {
            get { return _SelectedType; }
            set { Set(ref _SelectedType, value); }
        }

        private string _SearchText;
        public string SearchText
        {
            get { return _SearchText; }
            set { Set(ref _SearchText, value); }
        }

        /// <summary>
        /// Name and code of every node of the tree with its level ("group", "place", "subGroup",
        /// "type"), as registered while the tree is built; the search runs over it.
        /// </summary>
        public List<HmvEntity> HmvEntities { get; } = new List<HmvEntity>();

        private List<HmvEntity> _FoundEntities;
        public List<HmvEntity> FoundEntities
        {
            get { return _FoundEntities; }
            set { Set(ref _FoundEntities, value); }
        }

        #endregion

        #region Methods

        public void AddHmvEntity(string name, string code, string level)
        {
            lock (HmvEntities)
            {
                HmvEntities.Add(new HmvEntity(name, code, level));
            }
        }

        public bool SetSearchText(string searchText)
        {
            searchText = searchText?.Trim();
            if (!DataValidation.SearchHmvs(searchText))
            {
                Dialog.Warning("Hilfsmittel", "Bitte geben Sie mindestens 3 Zeichen ein.");
                return false;
            }
            SearchText = searchText;
            // Every term must occur in the name or start the code.
            string[] terms = searchText.IsNullOrEmpty() ? new string[0] : searchText.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            lock (HmvEntities)
            {
                FoundEntities = terms.Length == 0 ? null : HmvEntities.Where(entity => terms.All(term => entity.Name?.Contains(term, SpecialStringComparisons.Any) == true || entity.Code?.StartsWith(term) == true)).ToList();
            }
            return true;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        private void PrescriptionCommand_Execute(GalsavanHmvProduct parameter)
        {
            var model = Singletons.ViewModels.MainWindow.PrescriptionModel;
            // An aid already in the pool is offered for removal instead of being added twice.
            if (model.ContainsHmvProductCode(parameter.Code))
            {
                if (Dialog.Confirmation("Hilfsmittel", "Dieses Hilfsmittel ist bereits im Rezeptpool. Wollen Sie es entfernen?", "Hilfsmittel entfernen", "Abbrechen", true))
                {
                    model.DeleteHmvProductCode(parameter.Code);
                }
                return;
            }
            AddToPool(Dialog.AddHMVProduct(parameter));
        }

        private void PrescriptionTypeCommand_Execute(GalsavanHaevgAuxiliaryType parameter)
        {
            var product = Dialog.HMVProduct(parameter.Code, null, nameof(GalsavanHaevgAuxiliaryType), parameter.Name, null);
            if (product != null)
            {
                product.Code ??= parameter.Code;
                product.HmvClassificationCode ??= parameter.Code;
                product.Name ??= parameter.Name;
            }
            AddToPool(product);
        }

        /// <summary>
        /// Adds the aid filled in by the dialog to an aids form of the pool; null means cancelled.
        /// </summary>
        private static void AddToPool(GalsavanHmvProduct product)
        {
            if (product == null)
                return;
            var model = Singletons.ViewModels.MainWindow.PrescriptionModel;
            // Aids go on an aids form, or on a private form for private and self-paying patients.
            PrescriptionModel.GetPrescriptionType(out PrescriptionType type, out PrescriptionType[] types);
            var item = new PrescriptionItem(model, product.Name)
            {
                HmvProduct = product,
                Amount = product.Amount,
                ValidTypes = types
            };
            model.AddItemByHmvProductCode(item, type);
        }

        #endregion

        public sealed class HmvEntity
        {
            public string Name { get; }

            public string Code { get; }

            public string Level { get; }

            public HmvEntity(string name, string code, string level)
            {
                Name = name;
                Code = code;
                Level = level;
            }
        }
    }
}
