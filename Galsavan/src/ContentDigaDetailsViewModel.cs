using System.Linq;
using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Details of one DiGA module: its prescription units, which are put into or taken out of the
    /// prescription pool, and the DiGA's documents.
    /// </summary>
    public sealed class ContentDigaDetailsViewModel : ViewModelBase
    {
        public ContentDigaDetails View => Singletons.Views.ContentDigaDetails;

        public Command CloseCommand
        {
            get { return RegisterCommand(() => CloseCommand, () => new Command(CloseCommand_Execute)); }
        }

        public Command<GalsavanDigaPrescriptionUnit> PrescriptionCommand
        {
            get { return RegisterCommand(() => PrescriptionCommand, () => new Command<GalsavanDigaPrescriptionUnit>(PrescriptionCommand_Execute)); }
        }

        public Command<GalsavanDigaDocument> DocumentCommand
        {
            get { return RegisterCommand(() => DocumentCommand, () => new Command<GalsavanDigaDocument>(DocumentCommand_Execute)); }
        }

        private GalsavanDigaModule _Module;
        public GalsavanDigaModule Module
        {
            get { return _Module; }
            set { Set(ref _Module, value); }
        }

        private void CloseCommand_Execute()
        {
            Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = false;
            Singletons.Views.ContentDigas?.FocusResultList();
        }

        /// <summary>
        /// The toggle on a unit: a PZN not yet in the pool is added on a DiGA form, one already
        /// there is removed.
        /// </summary>
        private void PrescriptionCommand_Execute(GalsavanDigaPrescriptionUnit parameter)
        {
            var model = Singletons.ViewModels.MainWindow.PrescriptionModel;
            if (model.ContainsPzn(parameter.Pzn))
            {
                model.DeletePzn(parameter.Pzn);
                return;
            }
            PrescriptionModel.GetPrescriptionTypeDiga(out PrescriptionType type, out PrescriptionType[] types);
            var item = new PrescriptionItem(model, 0, parameter.Pzn, (Module?.Diga?.Name + " " + parameter.Name).Trim(), PrescriptionItemType.DiGA)
            {
                ValidTypes = types
            };
            model.AddItemByPzn(item, type, 1);
        }

        private void DocumentCommand_Execute(GalsavanDigaDocument parameter)
        {
            if (parameter != null)
            {
                new PopupDigaDocumentViewer(parameter).Show();
            }
        }
    }
}
