/*
 * Backs the product details pane: it exposes the loaded product, its catalog data and the open or
 * closed state of each section as bindable properties, and sends the pane's commands on to the
 * shared singleton view models, the data service client and popups. The constructor loads six
 * section-expansion flags from the current UiConfig and subscribes to insurance group and UiConfig
 * changes; each of those six setters writes a fresh UiConfig copy back, so toggling a section
 * stores it. Prescribing goes from PrescriptionCommand, or from the substitution popup, into
 * Prescripe, which builds a PrescriptionItem, adds it to the shared prescription pool, may pass on
 * to the medication plan and then opens a dosage popup. Network work such as file downloads,
 * product documents and notices runs through Async with View as busy indicator, or on a background
 * thread in UpdateVigie. Most package commands dereference Product, and Prescripe also reads
 * ProductThin, so both must be set before those commands run.
 */
#region Usings

using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

using ObnoNix;
using ObnoNix.Models;

using GalsavanData;
using GalsavanData.Configuration;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using GalsavanData.UserManagement;

using ZalvoVel;
using ZalvoVel.Data;
using ZalvoVel.Extensions;
using ZalvoVel.IO.Http;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ValbeRia;
using ValbeRia.IO;
using ValbeRia.Logging;
using ValbeRia.Rest;
using Galsavan.Models.ReleaseManagement;

#endregion

namespace Galsavan
{
    /// <summary>
    /// View model for the details pane; its busy indicator target is the shared
    /// ContentProductDetails singleton view rather than a view passed in.
    /// </summary>
    public sealed class ContentProductDetailsViewModel : ViewModelBase
    {
        #region Properties

        public ContentProductDetails View
        {
            // Resolved from the Singletons registry on every read, so async calls below report
            // busy state to whatever view the registry holds at that moment.
            get { return Singletons.Views.ContentProductDetails; }
        }

        #region Commands

        public Command CloseCommand
        {
            get
            {
                // RegisterCommand receives a selector for this property and a factory that builds
                // the Command bound to CloseCommand_Execute; every command property below follows
                // the same pattern with its own handler.
                return RegisterCommand(() => CloseCommand,
                                       () => new Command(CloseCommand_Execute));
            }
        }

        public Command<string> SearchCommand
        {
            get
            {
                return RegisterCommand(() => SearchCommand,
                                       () => new Command<string>(SearchCommand_Execute));
            }
        }

        public Command<GalsavanCatalogEntry> AtcCommand
        {
            get
            {
                return RegisterCommand(() => AtcCommand,
                                       () => new Command<GalsavanCatalogEntry>(AtcCommand_Execute));
            }
        }

        public Command<GalsavanCatalogEntry> IcdCommand
        {
            get
            {
                return RegisterCommand(() => IcdCommand,
                                       () => new Command<GalsavanCatalogEntry>(IcdCommand_Execute));
            }
        }

        public Command<string> ArvHintLinkCommand
        {
            get
            {
                return RegisterCommand(() => ArvHintLinkCommand,
                                       () => new Command<string>(ArvHintLinkCommand_Execute));
            }
        }

        public Command<GalsavanAmr> AmrFileCommand
        {
            get
            {
                return RegisterCommand(() => AmrFileCommand,
                                       () => new Command<GalsavanAmr>(AmrFileCommand_Execute));
            }
        }

        public Command<GalsavanBenefitAssessmentPatientGroup> BenefitAssessmentFileCommand
        {
            get
            {
                return RegisterCommand(() => BenefitAssessmentFileCommand,
                                       () => new Command<GalsavanBenefitAssessmentPatientGroup>(BenefitAssessmentFileCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> HouseListAddCommand
        {
            get
            {
                return RegisterCommand(() => HouseListAddCommand,
                                       () => new Command<GalsavanProductPackage>(HouseListAddCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> HouseListDeleteCommand
        {
            get
            {
                return RegisterCommand(() => HouseListDeleteCommand,
                                       () => new Command<GalsavanProductPackage>(HouseListDeleteCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> PrescriptionCommand
        {
            get
            {
                return RegisterCommand(() => PrescriptionCommand,
                                       () => new Command<GalsavanProductPackage>(PrescriptionCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> MedPlanCommand
        {
            get
            {
                return RegisterCommand(() => MedPlanCommand,
                                       () => new Command<GalsavanProductPackage>(MedPlanCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> CheckListCommand
        {
            get
            {
                return RegisterCommand(() => CheckListCommand,
                                       () => new Command<GalsavanProductPackage>(CheckListCommand_Execute));
            }
        }

        public Command<string> InformationCommand
        {
            get
            {
                return RegisterCommand(() => InformationCommand,
                                       () => new Command<string>(InformationCommand_Execute));
            }
        }

        public Command<Helper.HaevgSubstitutionPackagesCommandParameter> HaevgSubstitutionPackagesCommand
        {
            get
            {
                return RegisterCommand(() => HaevgSubstitutionPackagesCommand,
                                       () => new Command<Helper.HaevgSubstitutionPackagesCommandParameter>(HaevgSubstitutionPackagesCommand_Execute));
            }
        }

        public Command<VigieADocument> VigieACommand
        {
            get
            {
                return RegisterCommand(() => VigieACommand,
                                       () => new Command<VigieADocument>(VigieACommand_Execute));
            }
        }

        public Command<VigieADocument> VigieAFileCommand
        {
            get
            {
                return RegisterCommand(() => VigieAFileCommand,
                                       () => new Command<VigieADocument>(VigieAFileCommand_Execute));
            }
        }

        public Command OpenArvCommand
        {
            get
            {
                return RegisterCommand(() => OpenArvCommand,
                                       () => new Command(OpenArvCommand_Execute));
            }
        }

        public Command<GalsavanProductPackage> QuickPrescriptionCommand
        {
            get
            {
                return RegisterCommand(() => QuickPrescriptionCommand,
                                       () => new Command<GalsavanProductPackage>(QuickPrescriptionCommand_Execute));
            }
        }

        #endregion

        /// <summary>
        /// Read-only passthroughs of the application variant flags so the view can bind to them;
        /// they raise no change notification of their own.
        /// </summary>
        public bool IsData4Care
        {
            get { return App.IsData4Care; }
        }

        public bool IsData4Doc
        {
            get { return App.IsData4Doc; }
        }

        /// <summary>
        /// Only Config_UiConfigChanged assigns this and MedPlanModule, so both stay false until the
        /// first UiConfigChanged event arrives.
        /// </summary>
        private bool _AmtsModule;
        public bool AmtsModule
        {
            get { return _AmtsModule; }
            set { Set(ref _AmtsModule, value); }
        }
        private bool _MedPlanModule;
        /// <summary>
        /// Besides the view binding, CheckListCommand_Execute reads this flag before passing a
        /// package on to the medication plan.
        /// </summary>
        public bool MedPlanModule
        {
            get { return _MedPlanModule; }
            set { Set(ref _MedPlanModule, value); }
        }

        private GalsavanProductThin _ProductThin;
        /// <summary>
        /// Prescripe looks up package HaevgCategory values in this thin product, so it has to
        /// describe the same product as Product.
        /// </summary>
        public GalsavanProductThin ProductThin
        {
            get { return _ProductThin; }
            set { Set(ref _ProductThin, value); }
        }

        private GalsavanProduct _Product;
        public GalsavanProduct Product
        {
            get { return _Product; }
            set { Set(ref _Product, value); }
        }

        /// <summary>
        /// OpenArvCommand_Execute reads only the first entry of this collection.
        /// </summary>
        private GalsavanArvCollection _Arv;
        public GalsavanArvCollection Arv
        {
            get { return _Arv; }
            set { Set(ref _Arv, value); }
        }

        private GalsavanAmrCollection _Amr;
        public GalsavanAmrCollection Amr
        {
            get { return _Amr; }
            set { Set(ref _Amr, value); }
        }

        private bool _HasPriceComparison;
        public bool HasPriceComparison
        {
            get { return _HasPriceComparison; }
            set { Set(ref _HasPriceComparison, value); }
        }

        private bool _IsVigieALoading;
        /// <summary>
        /// Driven by UpdateVigie: set true before the background fetch and cleared only when a
        /// result for the current first package arrives.
        /// </summary>
        public bool IsVigieALoading
        {
            get { return _IsVigieALoading; }
            set { Set(ref _IsVigieALoading, value); }
        }

        private VigieA _VigieA;
        public VigieA VigieA
        {
            get { return _VigieA; }
            set { Set(ref _VigieA, value); }
        }

        private string _VigieATitle;
        public string VigieATitle
        {
            get { return _VigieATitle; }
            set { Set(ref _VigieATitle, value); }
        }
        
        private GalsavanCompanyCollection _Companies;
        public GalsavanCompanyCollection Companies
        {
            get { return _Companies; }
            set { Set(ref _Companies, value); }
        }

        private bool _IsArvExpanded;
        public bool IsArvExpanded
        {
            get { return _IsArvExpanded; }
            set
            {
                Set(ref _IsArvExpanded, value);
                // A copy of the current UiConfig with only this flag changed is assigned back, so
                // the section state is stored in the view state; the write happens on every
                // assignment, including the ones the constructor makes.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsArvExpanded = IsArvExpanded };
            }
        }

        private bool _IsAmrExpanded;
        public bool IsAmrExpanded
        {
            get { return _IsAmrExpanded; }
            set
            {
                Set(ref _IsAmrExpanded, value);
                // Same copy-and-replace write as IsArvExpanded, for the AMR section flag.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsAmrExpanded = IsAmrExpanded };
            }
        }

        private bool _IsBenefitAssessmentsExpanded;
        public bool IsBenefitAssessmentsExpanded
        {
            get { return _IsBenefitAssessmentsExpanded; }
            set
            {
                Set(ref _IsBenefitAssessmentsExpanded, value);
                // Same copy-and-replace write, for the benefit assessments section flag.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsBenefitAssessmentsExpanded = IsBenefitAssessmentsExpanded };
            }
        }

        private bool _IsInformationExpanded;
        public bool IsInformationExpanded
        {
            get { return _IsInformationExpanded; }
            set
            {
                Set(ref _IsInformationExpanded, value);
                // Same copy-and-replace write, for the information section flag.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsInformationExpanded = IsInformationExpanded };
            }
        }

        private bool _IsVigieAExpanded;
        public bool IsVigieAExpanded
        {
            get { return _IsVigieAExpanded; }
            set
            {
                Set(ref _IsVigieAExpanded, value);
                // Same copy-and-replace write, for the notices section flag.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsVigieAExpanded = IsVigieAExpanded };
            }
        }

        private bool _IsCompanyExpanded;
        public bool IsCompanyExpanded
        {
            get { return _IsCompanyExpanded; }
            set
            {
                Set(ref _IsCompanyExpanded, value);
                // Same copy-and-replace write, for the company section flag.
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { ProductDetailsCompanyExpanded = IsCompanyExpanded };
            }
        }

        private bool _IsPrescriptionExclusionExpanded;
        /// <summary>
        /// Unlike the other expansion flags this one is not written to UiConfig, so it starts false
        /// for each new view model.
        /// </summary>
        public bool IsPrescriptionExclusionExpanded
        {
            get { return _IsPrescriptionExclusionExpanded; }
            set { Set(ref _IsPrescriptionExclusionExpanded, value); }
        }

        private BitmapImage _IdentaBmp;
        public BitmapImage IdentaBmp
        {
            get { return _IdentaBmp; }
            set { Set(ref _IdentaBmp, value); }
        }

        private bool _IdentaNoContent;
        public bool IdentaNoContent
        {
            get { return _IdentaNoContent; }
            set { Set(ref _IdentaNoContent, value); }
        }

        #region Emergency

        public bool IsEmergencyOffline
        {
            // True only in emergency mode with no user in the current session; it is computed on
            // each read.
            get { return Config.App.IsEmergency && Singletons.Session.Current.User == null; }
        }

        #endregion

        #endregion

        /// <summary>
        /// Seeds the persisted section states, then hooks the events that close the pane or update
        /// the license flags.
        /// </summary>
        public ContentProductDetailsViewModel()
        {
            // Each assignment runs the setter above, so the current UiConfig is replaced six times
            // here, each time with a copy holding the value just read.
            IsArvExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsArvExpanded;
            IsAmrExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsAmrExpanded;
            IsBenefitAssessmentsExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsBenefitAssessmentsExpanded;
            IsInformationExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsInformationExpanded;
            IsVigieAExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsVigieAExpanded;
            IsCompanyExpanded = Config.ViewState.CurrentUiConfig.ProductDetailsCompanyExpanded;

            // A change of the patient's insurance company group closes this pane through the same
            // path as the close button.
            Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroupChanged += PatientModel_SelectedInsuranceCompanyGroupChanged;
            Config.ViewState.UiConfigChanged += Config_UiConfigChanged;
        }

        private void Config_UiConfigChanged(object sender, EventArgs e)
        {
            // A missing CareLicense makes both module flags false.
            AmtsModule = Config.ViewState.CurrentUiConfig.CareLicense?.IsAmtsActive ?? false;
            MedPlanModule = Config.ViewState.CurrentUiConfig.CareLicense?.IsMedPlanActive ?? false;
        }

        private void PatientModel_SelectedInsuranceCompanyGroupChanged(object sender, EventArgs e)
        {
            CloseCommand.Execute();
        }

        #region Commands

        private void CloseCommand_Execute()
        {
            // AlternativeNavigateBack is read before anything else because SetSelectedSearchOption
            // below replaces SelectedSearchOption, and the details of the current option are
            // hidden first either way.
            var alternativeNavigateBack = Singletons.ViewModels.MainWindowContent.SelectedSearchOption.AlternativeNavigateBack;
            Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = false;
            Singletons.ViewModels.ContentProducts.FocusResultList();
            // A search option key switches to that option with its details hidden; CatalogType.Atc
            // or CatalogType.Icd switches to the matching catalog option with its details shown;
            // any other value, including null, leaves the current option with details hidden.
            if (alternativeNavigateBack is ContentSearchOptionKey)
            {
                var searchOption = (ContentSearchOptionKey)alternativeNavigateBack;
                Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(searchOption);
                Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = false;
            }
            else if (alternativeNavigateBack is CatalogType)
            {
                var catalogType = (CatalogType)alternativeNavigateBack;
                if (catalogType == CatalogType.Atc)
                {
                    Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Atc);
                    Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
                }
                else if (catalogType == CatalogType.Icd)
                {
                    Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Icd);
                    Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
                }
            }
        }

        /// <summary>
        /// Passes the text straight to the main content search.
        /// </summary>
        private void SearchCommand_Execute(string parameter)
        {
            Singletons.ViewModels.MainWindowContent.Search(parameter);
        }

        private void AtcCommand_Execute(GalsavanCatalogEntry parameter)
        {
            // The product search text is cleared so that only the ATC catalog filter drives the
            // product results, and the filter is set before switching to the products option.
            Singletons.ViewModels.MainWindowContent.GetSearchOption(ContentSearchOptionKey.Products).SearchText = null;
            Singletons.ViewModels.ContentProducts.SetCatalogFilter(CatalogType.Atc, parameter);
            Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
        }

        private void IcdCommand_Execute(GalsavanCatalogEntry parameter)
        {
            // Same sequence as AtcCommand_Execute, with an ICD catalog filter.
            Singletons.ViewModels.MainWindowContent.GetSearchOption(ContentSearchOptionKey.Products).SearchText = null;
            Singletons.ViewModels.ContentProducts.SetCatalogFilter(CatalogType.Icd, parameter);
            Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
        }

        private void ArvHintLinkCommand_Execute(string parameter)
        {
            // The hint carries an ATC code; the first flat catalog entry with that code is opened
            // as an ATC filter, and an unknown code does nothing.
            var atcCatalogEntry = DataLookup.AtcCatalogFlat.FirstOrDefault(entry => entry.Code == parameter);
            if (atcCatalogEntry != null)
            {
                AtcCommand.Execute(atcCatalogEntry);
            }
        }

        private void AmrFileCommand_Execute(GalsavanAmr parameter)
        {
            string binaryTypeCode;
            // Maps the AMR type to the binary type code GetBinary expects; any other type throws
            // ArgumentException, so this command only works for AMR entries of the four listed
            // types.
            switch (parameter.Type)
            {
                case GalsavanAmrType.ThalidomideRisk:
                    binaryTypeCode = "TH";
                    break;
                case GalsavanAmrType.Register7:
                    binaryTypeCode = "REG7";
                    break;
                case GalsavanAmrType.Register12:
                    binaryTypeCode = "REG12";
                    break;
                case GalsavanAmrType.Register101:
                    binaryTypeCode = "REG101";
                    break;
                default:
                    throw new ArgumentException("AMR does not have a file.");
            }

            // The file is fetched in the background while View shows busy, then opened as a PDF in
            // the content viewer with no title.
            Async.Create(() => Singletons.Session.DataServiceClient.GetBinary(binaryTypeCode, parameter.FileName))
                 .BusyIndicator(View)
                 .Run(file =>
                 {
                     PopupContentViewer.CreatePdf(null, new Blob(null, file)).Show();
                 });
        }

        private void BenefitAssessmentFileCommand_Execute(GalsavanBenefitAssessmentPatientGroup parameter)
        {
            // DocumentId.Value throws InvalidOperationException when the patient group has no
            // document id; the first package's Pzn is passed, or null when the product has no
            // packages.
            Async.Create(() => Singletons.Session.DataServiceClient.GetDocuments(parameter.DocumentId.Value, Product.Packages.FirstOrDefault()?.Pzn, GalsavanDocumentType.Benefit, null))
                 .BusyIndicator(View)
                 .Run(documents =>
                 {
                     var document = documents.FirstOrDefault();
                     // Only the first returned document is used, and it has to carry a category
                     // named HTML1; no documents or no such category ends in an error dialog.
                     if (document != null && document.Categories.Any(category => category.Name == "HTML1"))
                     {
                         new PopupBenefitAssessmentFile(document).Show();
                     }
                     else
                     {
                         Dialog.Error("Der Anhang konnte nicht gefunden werden.");
                         return;
                     }
                 });
        }

        private void HouseListAddCommand_Execute(GalsavanProductPackage parameter)
        {
            // The user's own house-list unit takes precedence; in emergency or Valdaza mode the
            // default business unit is used instead. If neither applies nothing happens, and the
            // local flag is only changed after the service call.
            if (Singletons.Session.Current.User?.HouseListBusinessUnitId != null)
            {
                // The service call runs before the local flag is set, so if it throws the thin
                // package keeps its old house-list state.
                Singletons.Session.DataServiceClient.AddHouseListPackages(Singletons.Session.Current.User.HouseListBusinessUnitId.Value, new[] { parameter.Id });

                parameter.AssociatedProductPackageThin.ComputedIsHouseList = true;
            }
            else if ((Config.App.IsEmergency || Config.App.IsValdaza) && Singletons.Session.DefaultBusinessUnit != null)
            {
                Singletons.Session.DataServiceClient.AddHouseListPackages(Singletons.Session.DefaultBusinessUnit.Id, new[] { parameter.Id });

                parameter.AssociatedProductPackageThin.ComputedIsHouseList = true;
            }
        }

        private void HouseListDeleteCommand_Execute(GalsavanProductPackage parameter)
        {
            // Mirrors HouseListAddCommand_Execute: the same choice of business unit and the same
            // order, with the flag cleared after the delete call.
            if (Singletons.Session.Current.User?.HouseListBusinessUnitId != null)
            {
                Singletons.Session.DataServiceClient.DeleteHouseListPackages(Singletons.Session.Current.User.HouseListBusinessUnitId.Value, new[] { parameter.Id });

                parameter.AssociatedProductPackageThin.ComputedIsHouseList = false;
            }
            else if ((Config.App.IsEmergency || Config.App.IsValdaza) && Singletons.Session.DefaultBusinessUnit != null)
            {
                Singletons.Session.DataServiceClient.DeleteHouseListPackages(Singletons.Session.DefaultBusinessUnit.Id, new[] { parameter.Id });

                parameter.AssociatedProductPackageThin.ComputedIsHouseList = false;
            }
        }

        private void PrescriptionCommand_Execute(GalsavanProductPackage parameter)
        {
            // The package is fetched again by id for the first insurance company of the selected
            // group; when no group is selected the null-conditional chain yields null and
            // Convert.ToInt32 turns it into 0.
            var package = Singletons.Session.DataServiceClient.GetPackagesById(new[] { parameter.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
            // Release management counts as active when either the user's selected business unit or
            // the session default unit enables it; comparing with true treats a missing unit as
            // off.
            var isRMActive = Singletons.Session.Current.User?.SelectedBusinessUnit?.EnableReleaseManagement == true || Singletons.Session.DefaultBusinessUnit?.EnableReleaseManagement == true;

            // RM
            if (isRMActive)
            {
                // The alternative package check only applies to products whose dispensing type is
                // not None.
                if (Product.DispensingType != GalsavanDispensingType.None)
                {
                    // alternative package
                    var result = RmAlternativePackageChecker.CheckForAlternativePackage(package);
                    // Statuses None, AlternateAvailable and ServiceOffline fall through to direct
                    // prescribing; any other status shows the popup and returns, so prescribing
                    // then happens only if the popup is saved.
                    if (!result.Status.EqualsAny(GalsavanRmStatusCode.None, GalsavanRmStatusCode.AlternateAvailable, GalsavanRmStatusCode.ServiceOffline))
                    {
                        var popup = new PopupRmAlternativePackages(result, package);
                        popup.HandleSaved(() =>
                        {
                            // Keeping the original package prescribes it with the current Product;
                            // picking another package loads that package's product by Pzn and
                            // attaches its thin product before prescribing.
                            if (popup.ViewModel.IsSelectedPackageOriginalPackage)
                            {
                                Prescripe(popup.ViewModel.SelectedPackage, Product);
                                return;
                            }
                            var product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { popup.ViewModel.SelectedPackage.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr)).First();
                            // The thin product is requested with the selected group's company
                            // number, the user's business unit Bsnr and the selected Lanr, falling
                            // back to Lanr1.
                            product.AssociateProductThin(Singletons.Session.DataServiceClient.GetThinProductsById(new[] { product.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr, Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First());
                            Prescripe(popup.ViewModel.SelectedPackage, product);
                        });
                        popup.Show();
                        return;
                    }
                }
            }
            // Reached when release management is off, the product is not dispensable, or the check
            // status needs no user choice.
            Prescripe(package, Product);
        }

        private void Prescripe(GalsavanProductPackage package, GalsavanProduct product)
        {
            string currentHaevgContractId = Singletons.ViewModels.MainWindow.PatientModel.Patient?.HaevgContractId;
            List<string> allowedContractIds = new List<string>
            {
                "BKK_BOSCH_FA_BW", "BKK_FA_GASTRO_BW", "BKK_FA_KARDIO_BW", "BKK_FA_OC_BW", "BKK_FA_PNEUMO_BW", "BKK_FA_URO_BW", "EK_BW_HZV"
            };
            // Blau, gelb, orange
            List<GalsavanHaevgCategory> allowedCategories = new List<GalsavanHaevgCategory>
            {
                GalsavanHaevgCategory.Blue, GalsavanHaevgCategory.Yellow, GalsavanHaevgCategory.Orange
            };
            // Decides the AutIdem flag. It is true only when the HZV module is active, the
            // patient's contract id is one of the listed ids, this pane's ProductThin holds a
            // package with the same Id, and that package's category is one of the three allowed.
            // For example, contract EK_BW_HZV with a Yellow package gives true, and the same
            // contract with a Red package gives false. A package from another product finds no
            // match in ProductThin and gives false.
            Func<GalsavanProductPackage, bool> isHaevgPackage = productPackage =>
            {
                // Kein HZV Mandant
                if (!Singletons.Session.Current.IsHzvModuleActive)
                    return false;
                // Kein HZV Vertrag
                if (!allowedContractIds.Any(haevgContractId => haevgContractId == currentHaevgContractId))
                    return false;
                // Keine HAEVG-Packung
                if (!ProductThin.Packages.Any(pack => pack.Id == productPackage.Id))
                    return false;
                GalsavanProductPackageThin productPackageThin = ProductThin.Packages.First(pack => pack.Id == productPackage.Id);
                return allowedCategories.Any(haevgCategory => haevgCategory == productPackageThin.HaevgCategory);
            };

            PrescriptionType prescriptionType;
            PrescriptionType[] types;
            // Fills the default prescription type and the list of valid types from the product,
            // its thin product and the package.
            PrescriptionModel.GetPrescriptionType(product, product.AssociatedProductThin, package, out prescriptionType, out types);
            // The e-commerce override is applied after GetPrescriptionType, so it replaces
            // whatever default that call chose, while ValidTypes keeps the computed list.
            if (package.NormSize == GalsavanPackageNormSize.ECommerceProduct)
            {
                prescriptionType = PrescriptionType.Private; // Force type handmade (private prescription) if product is an e-commerce product
            }
            var item = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, product.Id, package.Pzn, package.NameRecipe, PrescriptionItemType.Product)
            {
                ValidTypes = types,
                Product = product,
                Package = package,
                AutIdem = isHaevgPackage(package)
            };

            var dosageDialogNecessary = false;
            // When the Pzn is already in the pool the user chooses: Cancel changes nothing, Add
            // adds result.Value further packages, and Remove deletes every entry with that Pzn; in
            // none of these cases is the dosage popup opened.
            if (Singletons.ViewModels.MainWindow.PrescriptionModel.ContainsPzn(item.Pzn))
            {
                var result = Dialog.AddFurtherNumberOfUnits("Verordnen", "Diese Packung ist bereits im Rezeptpool. Wollen Sie weitere Packungen hinzufügen oder entfernen?", "Alle Packungen entfernen", "Packungen hinzufügen", "Abbrechen");
                switch (result.Event)
                {
                    case "Cancel": break;
                    case "Add": Singletons.ViewModels.MainWindow.PrescriptionModel.AddItemByPzn(item, prescriptionType, result.Value); break;
                    case "Remove": Singletons.ViewModels.MainWindow.PrescriptionModel.DeletePzn(item.Pzn); break;
                }
            }
            else
            {
                // A new item starts with one package, takes over any dosage the pool already holds
                // for it, and asks for a dosage unless the product is a DiGA.
                Singletons.ViewModels.MainWindow.PrescriptionModel.AddItemByPzn(item, prescriptionType, 1);
                Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosageFrom(item);
                if (!item.Product.IsDiGA)
                {
                    dosageDialogNecessary = true;
                }
            }
            // The pool check runs again after the dialog, so a removal does not add to the plan;
            // when the plan step runs, MedPlanCommand_Execute calls Refresh itself, so Refresh
            // runs once on either branch.
            if (Config.ViewState.CurrentUiConfig.AddToMedPlan && Singletons.ViewModels.MainWindow.PrescriptionModel.ContainsPzn(item.Pzn) && !Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanContainsPzn(item.Pzn))
            {
                MedPlanCommand.Execute(package);
            }
            else
            {
                Refresh();
            }
            if (dosageDialogNecessary)
            {
                // The third and fourth flags tell the popup whether the chosen type is Narcotic or
                // Thalidomide.
                var popupDosage = new PopupDosage(item.Dosage, 0, prescriptionType == PrescriptionType.Narcotic, prescriptionType == PrescriptionType.Thalidomide);
                popupDosage.HandleSaved(() =>
                {
                    // On save, the dosage note is copied into the electronic note of the item's
                    // document before the pool entries are synchronized.
                    item.Dosage = popupDosage.Dosage;
                    item.Document.ElectronicNote = item.Dosage?.Note;
                    Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosage(item);
                });
                popupDosage.Show();
            }
        }

        private void QuickPrescriptionCommand_Execute(GalsavanProductPackage parameter)
        {
            // The item is built without a prescription model and is sent to the primary system
            // rather than added to the pool.
            var package = Singletons.Session.DataServiceClient.GetPackagesById(new[] { parameter.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
            var item = new PrescriptionItem(null, Product.Id, package.Pzn, package.NameRecipe, PrescriptionItemType.Product)
            {
                Product = Product,
                Package = package
            };

            // The FHIR settings can send the item at once, without asking for the dosage.
            if (Config.App.QuickPrescriptionTransferDirectly)
            {
                Singletons.Views.MainWindow.ViewModel.PrescriptionModel.SendToPrimarySystem(item, View);
                return;
            }

            // Here the third popup flag comes from DispensingType being Dispensable, and the
            // fourth from the type of the item's document when it has one.
            var popupDosage = new PopupDosage(item.Dosage, 0, Product.DispensingType == GalsavanDispensingType.Dispensable, item.Document?.Type == PrescriptionType.Thalidomide);
            popupDosage.HandleSaved(() =>
            {
                item.Dosage = popupDosage.Dosage;
                Singletons.Views.MainWindow.ViewModel.PrescriptionModel.SendToPrimarySystem(item, View);
                // The Tag marks the item as sent so that the Closed handler below does not send it
                // a second time.
                popupDosage.Tag = "sended";
            });
            popupDosage.Closed += (object sender, EventArgs e) =>
            {
                // Closing the popup without the saved handler having set the Tag sends the item
                // anyway, with whatever dosage it holds.
                if (popupDosage.Tag?.ToString() != "sended")
                {
                    Singletons.Views.MainWindow.ViewModel.PrescriptionModel.SendToPrimarySystem(item, View);
                }
            };
            popupDosage.Show();
        }

        private void MedPlanCommand_Execute(GalsavanProductPackage parameter)
        {
            var package = Singletons.Session.DataServiceClient.GetPackagesById(new[] { parameter.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
            // More than three items count as a combination product: four items give the name
            // Kombipräparat and no strength, while two items list each active ingredient and its
            // strength on separate lines.
            var isCombinationProduct = Product.Items.Count > 3;
            // Collects the active ingredient elements of all items; other molecule types are
            // ignored.
            var elements = Product.Items.SelectMany(i => i.CompositionElements).Where(c => c.Type == GalsavanMoleculeType.ActiveIngredient);
            // Strength is built from NumberToString of MassFrom and the unit, for example a mass
            // of 500 with unit mg becomes one line of the number text, a space and mg. The
            // pharmaceutical form code is kept only when it appears in the known medication plan
            // forms, and null otherwise.
            var block = new GalsavanMedPlanBlockEntry
            {
                Pzn = package.Pzn,
                DrugName = package.Name,
                ActiveSubstanceName = isCombinationProduct ? "Kombipräparat" : elements.Select(c => c.Name).AsMultilineString(),
                Strength = isCombinationProduct ? null : elements.Select(c => GalsavanConvert.NumberToString(c.MassFrom, false) + " " + c.Unit).AsMultilineString(),
                PharmFormCode = DataLookup.MedPlanPharmForms.Any(c => c.Code == package.PharmFormIfa) ? package.PharmFormIfa : null,
                EmpRecordedDate = DateTime.Now,
                EmpLastChangeDate = DateTime.Now,
                EmpBmpIndicator = true,
                EmpHistoricized = false
            };

            if (Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanContainsPzn(block.Pzn))
            {
                // Confirmation returns a nullable result: true removes the Pzn from the plan,
                // false adds a further block, and null (cancel) changes nothing.
                var result = Dialog.Confirmation("Medikationsplan",
                                                 "Diese Packung ist bereits auf dem Medikationsplan. Wollen Sie eine weitere Packung hinzufügen oder entfernen?",
                                                 "Packung entfernen", "Weitere Packung hinzufügen", "Abbrechen");
                if (result != null)
                {
                    if (result == true)
                    {
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanDeletePzn(block.Pzn);
                    }
                    else
                    {
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanAddItem(block);
                    }
                }
            }
            else
            {
                // A new plan entry also takes over any dosage already recorded for this Pzn.
                Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanAddItem(block);
                Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosageFrom(block);
            }

            // Runs after every branch so the view picks up the new plan state.
            Refresh();
        }

        private void CheckListCommand_Execute(GalsavanProductPackage parameter)
        {
            var package = Singletons.Session.DataServiceClient.GetPackagesById(new[] { parameter.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

            var model = Singletons.ViewModels.MainWindow.PrescriptionModel;
            var item = new CheckListItem
            {
                Pzn = package.Pzn,
                Name = package.Name,
            };
            // An existing entry can only be removed after confirmation; a new one is added without
            // asking.
            if (model.CheckListContainsPzn(package.Pzn))
            {
                if (Dialog.Confirmation("Prüfliste",
                                        "Diese Packung ist bereits in der Prüfliste. Wollen Sie die Packung entfernen?",
                                        "Packung entfernen", "Abbrechen", true))
                {
                    model.CheckListDeletePzn(package.Pzn);
                }
            }
            else
            {
                model.CheckListAddItem(item);
            }

            // Unlike Prescripe, passing on to the medication plan here also needs the
            // MedPlanModule license flag.
            if (Config.ViewState.CurrentUiConfig.AddToMedPlan && Singletons.ViewModels.MainWindow.PrescriptionModel.CheckListContainsPzn(item.Pzn) && !Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanContainsPzn(item.Pzn) && MedPlanModule)
            {
                MedPlanCommand.Execute(package);
            }
            else
            {
                Refresh();
            }
        }

        private void InformationCommand_Execute(string parameter)
        {
            int documentId;
            GalsavanDocumentType type;
            // Maps the parameter to a document id and type; each .Value throws
            // InvalidOperationException when the product lacks that document, and PriceComparison
            // opens its popup at once with the current search text instead of loading a document.
            switch (parameter)
            {
                case "BasicInformation":
                    documentId = Product.BasicInformationDocumentId.Value;
                    type = GalsavanDocumentType.ProductInformationBasic;
                    break;
                case "ExtendedInformation":
                    documentId = Product.ExtendedInformationDocumentId.Value;
                    type = GalsavanDocumentType.ProductInformationExtended;
                    break;
                case "ExtendedInformationOriginal":
                    documentId = Product.ExtendedInformationOriginalDocumentId.Value;
                    type = GalsavanDocumentType.ProductInformationExtendedOriginal;
                    break;
                case "PriceComparison":
                    new PopupProductPriceComparison(Product, Singletons.ViewModels.MainWindowContent.SelectedSearchOption.SearchText).Show();
                    return;
                default:
                    throw new ArgumentException("'" + parameter + "' is not a valid parameter.");
            }

            // Outside Data4Care, extended product information needs a Medic session unless the
            // client runs in emergency or Valdaza mode; without one the user is told why and
            // nothing is requested.
            if (!App.IsData4Care && type.EqualsAny(GalsavanDocumentType.ProductInformationExtended, GalsavanDocumentType.ProductInformationExtendedOriginal))
            {
                if (Singletons.Session.Current.User?.EffectiveMedicSessionId == null && !Config.App.IsEmergency && !Config.App.IsValdaza)
                {
                    Dialog.Warning("Fachinformation", Singletons.Session.Current.IsLoggedIn ? "Fachinformationen können nicht angezeigt werden, da keine Verbindung zu Medic besteht." : "Bitte melden Sie sich an, um Fachinformationen zu erhalten.");
                    return;
                }
            }

            // Runs in the background with View busy; the Data4Care and Valdaza variants use a
            // fixed session id, and all others the user's effective Medic session.
            Async.Create(() =>
            {
                try
                {
                    if (App.IsData4Care || Config.App.IsValdaza)
                    {
                        return Singletons.Session.DataServiceClient.GetDocuments(documentId, null, type, "<internal-document-session-id>");
                    }
                    else
                    {
                        return Singletons.Session.DataServiceClient.GetDocuments(documentId, null, type, Singletons.Session.Current.User?.EffectiveMedicSessionId);
                    }
                }
                catch (RestException)
                {
                    // A RestException is rethrown while the client is online; offline it becomes a
                    // null result, which the continuation reports as a missing internet
                    // connection.
                    if (Interop.IsOnline(Config.App.SkipOnlineCheck))
                    {
                        throw;
                    }
                    return null;
                }
            })
            .BusyIndicator(View)
            .Run(documents =>
            {
                // Null means offline, an empty result means the product has no such document, and
                // otherwise the first document is shown.
                if (documents == null)
                {
                    Dialog.Error("Es ist zur Zeit nicht möglich, die Fachinformationen aufzurufen, da keine Internetverbindung besteht.");
                }
                else if (documents.None())
                {
                    Dialog.Warning("Fachinformation", "Es liegen keine Fachinformationen vor.");
                }
                else
                {
                    new PopupProductInformation(type, Product.Name, documents.First()).Show();
                }
            });
        }

        private void VigieACommand_Execute(VigieADocument parameter)
        {
            var title = "Meldung";
            // The hyperlink slot is null when the notice has no Url; otherwise it runs
            // VigieAFileCommand with this notice and closes the dialog on click.
            var controls = new DialogControl[]
            {
                new DialogTextBlock(parameter.Title, new Thickness(0, 0, 0, 10)),
                new DialogTextBlock(parameter.Text),
                parameter.Url.IsNullOrEmpty() ? null : new DialogHyperlink("Anhang", VigieAFileCommand, parameter, new Thickness(0, 10, 0, 0)) { CloseDialogOnClick = true },
                new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault | DialogButtonOptions.IsCancel)
            };
            Dialog.Show(new Dialog(title, controls));
        }

        private void VigieAFileCommand_Execute(VigieADocument parameter)
        {
            // The kind of attachment is chosen from the Url, compared without regard to case: a
            // /html? Url is shown as HTML, a /pdf? Url is loaded as a PDF, and anything else,
            // including a null Url, is logged and reported as not found.
            if (parameter.Url?.Contains("/html?", SpecialStringComparisons.InvariantCultureIgnoreCase) == true)
            {
                Async.Create(() => new HttpClient().CreateGetRequest(parameter.Url).ReadString())
                     .BusyIndicator(View)
                     .Run(html =>
                     {
                         PopupContentViewer.CreateHtml(parameter.Title, html).Show();
                     });
            }
            else if (parameter.Url?.Contains("/pdf?", SpecialStringComparisons.InvariantCultureIgnoreCase) == true)
            {
                Async.Create(() =>
                {
                    byte[] content = new HttpClient().CreateGetRequest(parameter.Url).ReadBytes();

                    // The first four bytes of a PDF file are %PDF, so a response that starts with
                    // them is used directly.
                    if (content.Length >= 4 && content[0] == '%' && content[1] == 'P' && content[2] == 'D' && content[3] == 'F')
                    {
                        return content;
                    }

                    // Otherwise the response is read as a UTF-8 HTML page, and the text between
                    // the first embed src=" and the next quote is fetched as a second Url; for a
                    // page holding an embed element with src set to doc.pdf, doc.pdf is requested.
                    string html = content.ToUTF8String();
                    if (html.Contains("<embed src=\"", SpecialStringComparisons.InvariantCultureIgnoreCase))
                    {
                        byte[] pdf = new HttpClient().CreateGetRequest(html.SubstringFrom("<embed src=\"").SubstringUntil("\"")).ReadBytes();

                        if (pdf.Length >= 4 && pdf[0] == '%' && pdf[1] == 'P' && pdf[2] == 'D' && pdf[3] == 'F')
                        {
                            return pdf;
                        }
                    }

                    // Neither response being a PDF yields null, which the continuation logs and
                    // reports as an error.
                    return null;
                }).BusyIndicator(View)
                .Run(pdf =>
                {
                    if (pdf == null)
                    {
                        Log.Write(LogEntrySeverity.FatalError, LogEntrySource.Service, LogEntryType.Undefined, "Could not retrieve VigieA PDF: " + parameter.Url);
                        Dialog.Error("Der Anhang konnte nicht geöffnet werden.");
                    }
                    else
                    {
                        PopupContentViewer.CreatePdf(parameter.Title, new Blob(null, pdf)).Show();
                    }
                });
            }
            else
            {
                Log.Write(LogEntrySeverity.FatalError, LogEntrySource.Service, LogEntryType.Undefined, "Could not retrieve VigieA document: " + parameter.Url);
                Dialog.Error("Der Anhang konnte nicht gefunden werden.");
            }
        }

        private void OpenArvCommand_Execute()
        {
            // Only the first ARV entry is consulted; with no alternative package group nothing
            // opens.
            if (Arv[0].AlternativePackageGroup == null)
                return;
            new PopupPrescribingAlternatives(Arv[0].AlternativePackageGroup.PackageList).Show();
        }
        #endregion

        public void Refresh()
        {
            // Raises a change for Product so everything bound through it is read again, even
            // though the reference itself stays the same.
            RaisePropertyChanged(nameof(Product));
        }

        public void UpdateVigie()
        {
            // The notice state is reset first, so when the condition below fails the pane shows no
            // notices, the plain title and no loading state.
            IsVigieALoading = false;
            VigieA = null;
            VigieATitle = "Meldungen";
            // Notices are fetched only with a logged-in user who has an effective Medic session
            // while Medic is available, or always in the Data4Care and Valdaza variants, which
            // use the care session instead of the user's.
            if ((Singletons.Session.Current.IsLoggedIn &&
                 (Singletons.Session.Current.User?.EffectiveMedicSessionId != null &&
                  Singletons.Session.Current.IsMedicAvailable)) || App.IsData4Care || Config.App.IsValdaza)
            {
                // Data4Care and Valdaza use the care session; all other cases use the user's
                // effective Medic session.
                var sessionId = App.IsData4Care || Config.App.IsValdaza ? Singletons.Session.Current.CareMedicSessionId : Singletons.Session.Current.User?.EffectiveMedicSessionId;
                IsVigieALoading = true;
                // The notices are keyed by the first package's Pzn; a product without packages
                // starts no request and leaves IsVigieALoading true.
                var gtin = Product.Packages.FirstOrDefault()?.Pzn;
                if (gtin != null)
                {
                    // The request runs on a below-normal priority thread, and the error callback
                    // passed after it does nothing.
                    ThreadFactory.StartThread(() =>
                    {
                        try
                        {
                            var result = Singletons.Session.DataServiceClient.GetVigieA(sessionId, gtin);
                            // The result is applied only if the first package Pzn is still the one
                            // requested, so a reply for a product shown earlier is dropped.
                            if (gtin == Product.Packages.FirstOrDefault()?.Pzn)
                            {
                                VigieA = result;
                                // The title gets a count prefix only when there are documents:
                                // three give 3 Meldungen, one gives 1 Meldung, and none gives just
                                // Meldungen.
                                VigieATitle = (result.Documents.Any() ? result.Documents.Length + " " : "") + (result.Documents.Length == 1 ? "Meldung" : "Meldungen");
                                IsVigieALoading = false;
                            }
                        }
                        catch (RestException rex)
                        {
                            // A RestException is only logged as a warning; the loading flag stays
                            // true and the earlier reset state remains.
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Internal, LogEntryType.Undefined, "Could not update Vigie Informations.");
                            Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Internal, rex);
                        }
                    },
                    ex =>
                    {
                    },
                    ThreadPriority.BelowNormal);
                }
            }
        }

        private void HaevgSubstitutionPackagesCommand_Execute(Helper.HaevgSubstitutionPackagesCommandParameter parameter)
        {
            // Only packages whose HAEVG category text is Orange, Red or None look for substitutes;
            // any other category does nothing.
            if (parameter.HaevgCategory.EqualsAny("Orange", "Red", "None"))
            {
                Async.Create(() =>
                {
                    // The busy flag is set inside the background work and cleared on success
                    // below, or here when the work throws.
                    Singletons.ViewModels.MainWindowContent.IsBusy = true;
                    try
                    {
                        // The original package is fetched with the selected group's company
                        // number, while the substitution list below uses the patient's contract id
                        // and the patient's own Iknr.
                        var package = Singletons.Session.DataServiceClient.GetPackagesByPzn(new[] { parameter.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
                        GalsavanHaevgSubstitutionPackageCollection result = Singletons.Session.DataServiceClient.GetHaevgSubstitutionPackages(parameter.Pzn, Singletons.ViewModels.MainWindow.PatientModel.Patient?.HaevgContractId,
                        Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.Patient?.Iknr));
                        // Each substitute is filled in with three further service calls: its
                        // package, its product and its HAEVG data. It receives the category, the
                        // active ingredients joined with commas, each written as name, mass and
                        // unit, and the PRISCUS flag.
                        result.ForEach(haevgPackage =>
                        {
                            GalsavanProductPackage substitutionPackage = Singletons.Session.DataServiceClient.GetPackagesByPzn(new[] { haevgPackage.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
                            GalsavanProduct product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { haevgPackage.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr)).First();
                            GalsavanHaevgPackageDataResult dataResult =
                            Singletons.Session.DataServiceClient.GetHaevgPackageData(substitutionPackage.Id, Singletons.ViewModels.MainWindow.PatientModel.Patient?.HaevgContractId,
                            Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.Patient?.Iknr));
                            haevgPackage.Category = dataResult.Category;
                            haevgPackage.ActiveIngredientName = string.Join(", ", substitutionPackage.Items.SelectMany(i => i.CompositionElements).Where(e => e.Type == GalsavanMoleculeType.ActiveIngredient).Select(e => $"{e.Name} {e.MassFrom} {e.Unit}"));
                            haevgPackage.IsPriscus = product.IsPriscus;
                        });
                        // The substitutes are sorted by category in ascending order before they
                        // are shown.
                        result = new GalsavanHaevgSubstitutionPackageCollection(result.OrderBy(pack => pack.Category));
                        return new HaevgSubstitutionPackagesResult { HaevgSubstitutionPackages = result, Package = package };
                    }
                    catch
                    {
                        Singletons.ViewModels.MainWindowContent.IsBusy = false;
                        throw;
                    }
                }).Run(result =>
                {
                    // The popup opens only when there is at least one substitute; the busy flag is
                    // cleared afterwards in both cases.
                    if (result.HaevgSubstitutionPackages.Any())
                    {
                        var popup = new PopupHaevgSubstitutionPackages(result.HaevgSubstitutionPackages, result.Package);
                        popup.HandleSaved(() =>
                        {
                            // The selected substitute's product and package are loaded by Pzn and
                            // its thin product attached before prescribing; Prescripe still checks
                            // HAEVG categories against this pane's ProductThin.
                            var product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { popup.ViewModel.SelectedHaevgSubstitutionPackage.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr)).First();
                            var package = Singletons.Session.DataServiceClient.GetPackagesByPzn(new[] { popup.ViewModel.SelectedHaevgSubstitutionPackage.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();
                            product.AssociateProductThin(Singletons.Session.DataServiceClient.GetThinProductsById(new[] { product.Id }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr), Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr, Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First());
                            Prescripe(package, product);
                        });
                        popup.Show();
                    }
                    Singletons.ViewModels.MainWindowContent.IsBusy = false;
                });
            }
        }

        #region Helper

        /// <summary>
        /// Carries the sorted substitutes and the original package from the background work to the
        /// continuation that opens the popup.
        /// </summary>
        private sealed class HaevgSubstitutionPackagesResult
        {
            public GalsavanHaevgSubstitutionPackageCollection HaevgSubstitutionPackages { get; set; }

            public GalsavanProductPackage Package { get; set; }
        }
        #endregion
    }
}
