/*
 * View model for a popup that lists alternative packages and lets the user narrow them by active
 * substance, effective strength and norm size, then open or prescribe one. The constructor loads
 * full package data for the given groups and builds the three filter lists from it, each starting
 * with a placeholder that means "no filter". Each filter setter calls Update, which rebuilds
 * ArvPackagesDisplay from the full ArvPackages. Choosing a new substance also rebuilds the
 * strength list from the filtered result. Prescribing puts the selected package into the main
 * window's prescription pool and, depending on UI config, the medication plan, then closes the
 * popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ObnoNix;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.Extensions;
using ValbeRia;
using ValbeRia.Entities;
using System.Data;

namespace Galsavan
{
    public sealed class PopupPrescribingAlternativesViewModel : ViewModelBase
    {
        private const String _message = "";

        public PopupPrescribingAlternatives View { get; private set; }
        public Command NavigateToProductCommand { get { return RegisterCommand<Command>(() => NavigateToProductCommand, () => { return new Command(NavigateToProductCommand_Execute); }); } }

        public Command PrescriptionCommand { get { return RegisterCommand<Command>(() => PrescriptionCommand, () => { return new Command(PrescriptionCommand_Execute); }); } }


        public Command AbortCommand { get { return RegisterCommand<Command>(() => AbortCommand, () => { return new Command(AbortCommandCommand_Execute); }); } }
     

        private GalsavanProduct _Product;
        public GalsavanProduct Product
        {
            get { return _Product; }
            set { Set(ref _Product, value, () => Product); }
        }

        private GalsavanProductPackageCollection _ArvPackages;
        public GalsavanProductPackageCollection ArvPackages
        {
            get { return _ArvPackages; }
            set { Set(ref _ArvPackages, value, () => ArvPackages); }
        }
        private GalsavanProductPackageCollection _ArvPackagesDisplay;
        public GalsavanProductPackageCollection ArvPackagesDisplay
        {
            get { return _ArvPackagesDisplay; }
            set { Set(ref _ArvPackagesDisplay, value, () => ArvPackagesDisplay); }
        }

        private Dictionary<Int32, String> _ActiveSubstances;
        public Dictionary<Int32, String> ActiveSubstances
        {
            get { return _ActiveSubstances; }
            set { Set(ref _ActiveSubstances, value, () => ActiveSubstances); }
        }

        private Dictionary<Decimal?, String> _EffectiveStrengths;
        public Dictionary<Decimal?, String> EffectiveStrengths
        {
            get { return _EffectiveStrengths; }
            set { Set(ref _EffectiveStrengths, value, () => EffectiveStrengths); }
        }

        private List<GalsavanPackageNormSize?> _NormSizes;
        public List<GalsavanPackageNormSize?> NormSizes
        {
            get { return _NormSizes; }
            set { Set(ref _NormSizes, value, () => NormSizes); }
        }

        private KeyValuePair<Int32, String> _SelectedActiveSubstance;
        public KeyValuePair<Int32, String> SelectedActiveSubstance
        {
            get { return _SelectedActiveSubstance; }
            set {
                // Resets the strength filter to the first entry, the placeholder that
                // UpdateEffectiveStrength adds before any real strength. That setter runs Update
                // once, while the old substance is still stored. EffectiveStrengths must already
                // be filled; the constructor does this.
                SelectedEffectiveStrength = EffectiveStrengths.First();
                // Must be computed before Set overwrites the old key. It tells Update whether to
                // rebuild the strength list, and it stays false when the same substance is picked
                // again.
                isSelectedActiveSubstanceChanged = _SelectedActiveSubstance.Key != value.Key;
                Set(ref _SelectedActiveSubstance, value, () => SelectedActiveSubstance);
                // Runs the filters with the new substance key. When the key changed, this also
                // rebuilds EffectiveStrengths from the newly filtered packages.
                Update();
            }
        }

        private KeyValuePair<Decimal?, String> _SelectedEffectiveStrength;
        public KeyValuePair<Decimal?, String> SelectedEffectiveStrength
        {
            get { return _SelectedEffectiveStrength; }
            set { Set(ref _SelectedEffectiveStrength, value, () => SelectedEffectiveStrength); 
                Update();
            }
        }

        private GalsavanPackageNormSize? _SelectedNormSize;
        public GalsavanPackageNormSize? SelectedNormSize
        {
            get { return _SelectedNormSize; }
            set { Set(ref _SelectedNormSize, value, () => SelectedNormSize);
                Update();
            }
        }

        private GalsavanProductPackage _SelectedPackage;
        public GalsavanProductPackage SelectedPackage
        {
            get { return _SelectedPackage; }
            set { Set(ref _SelectedPackage, value, () => SelectedPackage); }
        }


        /// <summary>
        /// Only the Package.Id of each group is used; the matching packages are fetched again from
        /// the data service. ArvPackagesDisplay starts as the same collection, so the unfiltered
        /// list is shown until a filter is chosen.
        /// </summary>
        public PopupPrescribingAlternativesViewModel(PopupPrescribingAlternatives view, GalsavanArvPackageGroupCollection arvPackages)
        {
            View = view;
            var list = arvPackages.Select(arvPackage => arvPackage.Package.Id).ToList();
            ArvPackages = Singletons.Session.DataServiceClient.GetPackagesById(list.ToArray(), null, false,50);
            ArvPackagesDisplay = ArvPackages;
            ActiveSubstances = UpdateActiveSubstance(ArvPackages);
            EffectiveStrengths = UpdateEffectiveStrength(ArvPackages);
            NormSizes = UpdateNormsize(ArvPackages);

        }

        /// <summary>
        /// Does nothing until a package is selected. Otherwise the popup is closed and the product
        /// details for that package's PZN are shown.
        /// </summary>
        private void NavigateToProductCommand_Execute()
        {
            if (SelectedPackage == null)
            {
                return;
            }
            View.Close();
            Singletons.ViewModels.ContentProducts.ShowProductDetails(SelectedPackage.Pzn);
        }
    

        /// <summary>
        /// Prescribes the selected package: it loads its product, adds it to the pool or changes
        /// its count there, may add it to the medication plan, and then asks for a dosage when it
        /// was newly added.
        /// </summary>
        private void PrescriptionCommand_Execute()
        {
            if (SelectedPackage == null)
            {
                return;
            }
            // Prepare data
            var productList = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { SelectedPackage.Pzn });
            // The thin product lookup is scoped to the user's selected business unit and LANR,
            // falling back to Lanr1 when no LANR is selected. Any null along these chains passes
            // null.
            var productThinList = Singletons.Session.DataServiceClient.GetThinProductsByPzn(new[] { SelectedPackage.Pzn }, null, Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr, Singletons.Session.Current.User?.SelectedLanr ?? Singletons.Session.Current.User?.Lanr1);
            Product = productList.FirstOrDefault();
            var productThin = productThinList.FirstOrDefault();
            // Both lookups must return a product, because GetPrescriptionType and the
            // PrescriptionItem need both. If either is missing, the method returns and the popup
            // stays open.
            if(Product == null || productThin == null)
            {
                return;
            }


            PrescriptionType PrescriptionType;
            PrescriptionType[] validTypes;
            PrescriptionModel.GetPrescriptionType(Product, productThin, SelectedPackage, out PrescriptionType, out validTypes);
            // Set only when the package is new to the pool, so the dosage popup below opens just
            // for fresh entries, not for added, removed or cancelled ones.
            var OnlyOneProductExited = false;

            var item = new PrescriptionItem(Singletons.ViewModels.MainWindow.PrescriptionModel, Product.Id, SelectedPackage.Pzn, SelectedPackage.NameRecipe, PrescriptionItemType.Product)
            {
                ValidTypes = validTypes,
                Product = Product,
                Package = SelectedPackage
                
            };

            // When the PZN is already pooled, the dialog's Event string decides the action. "Add"
            // adds the count returned in eventButtonResult.Value, "Remove" deletes every pack of
            // that PZN, and "Cancel" or any other event changes nothing.
            if (Singletons.ViewModels.MainWindow.PrescriptionModel.ContainsPzn(item.Pzn))
            {
                var index = Singletons.ViewModels.MainWindow.PrescriptionModel.GetIndexByPzn(item.Pzn);
                var eventButtonResult = Dialog.AddFurtherNumberOfUnits("Verordnen", "Diese Packung ist bereits im Rezeptpool. Wollen Sie weitere Packungen hinzufügen oder entfernen?", "Alle Packungen entfernen", "Packungen hinzufügen", "Abbrechen");
                switch (eventButtonResult.Event)
                {
                    case "Cancel":
                        break;
                    case "Add":
                        Singletons.ViewModels.MainWindow.PrescriptionModel.AddItemByPzn(item, PrescriptionType, eventButtonResult.Value);
                        break;
                   
                    case "Remove":
                        Singletons.ViewModels.MainWindow.PrescriptionModel.DeletePzn(item.Pzn);
                        break;
                }
            }
            else
            {
                // A new entry starts with one pack, and its dosage is synchronized from the item
                // before the dosage popup can change it.
                Singletons.ViewModels.MainWindow.PrescriptionModel.AddItemByPzn(item, PrescriptionType, 1);
                Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosageFrom(item);
                OnlyOneProductExited = true;
            }


       
 
            // The med-plan step runs only when the config asks for it, the PZN is still in the
            // pool (a "Remove" above cleared it), and the plan does not list it yet. MedPlan calls
            // Refresh itself, so Refresh only has to run in the else branch.
            if (Config.ViewState.CurrentUiConfig.AddToMedPlan && Singletons.ViewModels.MainWindow.PrescriptionModel.ContainsPzn(item.Pzn) && !Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanContainsPzn(item.Pzn))
            {
                MedPlan();
            }
            else
            {
                Refresh();
            }

            if (OnlyOneProductExited)
            {
                // The two flags tell the dosage popup whether the package is narcotic or
                // thalidomide. On save, the edited dosage is written to the item and pushed to the
                // pool.
                var popup = new PopupDosage(item.Dosage, 0, PrescriptionType == PrescriptionType.Narcotic, PrescriptionType == PrescriptionType.Thalidomide);
                popup.HandleSaved(() =>
                {
                    item.Dosage = popup.Dosage;
                    Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosage(item);
                });
                popup.Show();
            }

            // The main window switches to product search and shows this package before the popup
            // closes. All of this also happens after a cancelled dialog.
            Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
            Singletons.ViewModels.ContentProducts.ShowProductDetails(SelectedPackage.Pzn, null);
            View.Close();
         
        }

        /// <summary>
        /// Builds a medication plan entry from the selected package and Product. The package is
        /// fetched again with the IK number of the selected insurance group's first company,
        /// converted to Int32?, and with the sample-package setting. First() throws if nothing
        /// comes back.
        /// </summary>
        private void MedPlan()
        {
            var package = Singletons.Session.DataServiceClient.GetPackagesById(new[] { SelectedPackage.Id }, Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr.ConvertTo<Int32?>(), Config.ViewState.CurrentUiConfig.SearchShowSamplePackages).First();

            // With more than three items, the product is labelled "Kombipräparat" and gets no
            // strength. Otherwise each active substance's name and its "MassFrom Unit" strength
            // are joined into multiline text.
            var isMultiComponentProduct = Product.Items.Count > 3;
            var compositionElements = Product.Items.SelectMany(i => i.CompositionElements).Where(c => c.Type == GalsavanMoleculeType.ActiveSubstance);
            var medPlanBlockEntry = new GalsavanMedPlanBlockEntry()
            {
                Pzn = package.Pzn,
                DrugName = package.Name,
                ActiveSubstanceName = isMultiComponentProduct ? "Kombipräparat" : compositionElements.Select(c => c.Name).AsMultilineString(),
                Strength = isMultiComponentProduct ? null : compositionElements.Select(c => $"{GalsavanConvert.NumberToString(c.MassFrom)} {c.Unit}").AsMultilineString(),
                PharmFormCode = DataLookup.MedPlanPharmForms.Any(c => c.Code == package.PharmFormIfa) ? package.PharmFormIfa : null
            };

            if (Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanContainsPzn(medPlanBlockEntry.Pzn))
            {
                // The confirmation returns true, false or null. True removes the PZN from the
                // plan, false adds one more entry, and null (abort) changes nothing.
                var eventButtonResult = Dialog.Confirmation("Medikationsplan", "Diese Packung ist bereits auf dem Medikationsplan. Wollen Sie eine weitere Packung hinzufügen oder entfernen?", "Packung entfernen", "Weitere Packung hinzufügen", "Abbrechen");
                if (eventButtonResult != null)
                {
                    if (eventButtonResult == true)
                    {
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanDeletePzn(medPlanBlockEntry.Pzn);
                    }
                    else if (eventButtonResult == false)
                    {
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanAddItem(medPlanBlockEntry);
                    }
                }
            }
            else
            {
                Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanAddItem(medPlanBlockEntry);
                Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosageFrom(medPlanBlockEntry);
            }

            Refresh();
        }

        private void AbortCommandCommand_Execute()
        {
            View.Close();
        }

        /// <summary>
        /// Raises a change notification only for Product. The other properties are not re-announced
        /// here.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(() => Product);
        }

        /// <summary>
        /// Maps each active substance's MoleculeID to the name of its first equivalent, and ignores
        /// later duplicates of that ID. An active substance without equivalents gets no entry.
        /// </summary>
        private Dictionary<Int32, String> UpdateActiveSubstance(GalsavanProductPackageCollection galsavanPackages)
        {
            var activeSubstanceDictionary = new Dictionary<Int32, String>();

            // Key 0 with an empty name is the "no filter" choice that Update skips.
            activeSubstanceDictionary.Add(0, "");
            foreach (GalsavanProductPackage package in galsavanPackages)
            {
                 
                foreach (GalsavanItem item in package.Items)
                {
                    foreach (GalsavanCompositionElement element in item.CompositionElements)
                    {
                        if (element.Type == GalsavanMoleculeType.ActiveSubstance)
                        {
                            foreach (GalsavanCompositionElement equivalent in element.Equivalents)
                            {
                                if (!activeSubstanceDictionary.ContainsKey(element.MoleculeID))
                                {
                                    activeSubstanceDictionary.Add(element.MoleculeID, equivalent.Name);
                                }


                            }
                        }
                    }
                }
            }
            return activeSubstanceDictionary;
        }


        /// <summary>
        /// Keys are the MassFrom values of active-substance equivalents, and labels join the value
        /// with the element's unit, e.g. 500 with "mg" gives "500 mg". Null masses are skipped, and
        /// a real mass of 0 is never added because the placeholder already holds key 0.
        /// </summary>
        private Dictionary<Decimal?, string> UpdateEffectiveStrength(GalsavanProductPackageCollection galsavanPackages)
        {
            var effectiveStrengths = new Dictionary<Decimal?, String>();
            effectiveStrengths.Add(0, "");
            foreach (GalsavanProductPackage package in galsavanPackages)
            {

                foreach (GalsavanItem item in package.Items)
                {
                    foreach (GalsavanCompositionElement element in item.CompositionElements)
                    {
                        if (element.Type == GalsavanMoleculeType.ActiveSubstance )
                        {
                            foreach (GalsavanCompositionElement equivalent in element.Equivalents)
                            {
                                if (equivalent.MassFrom != null && !effectiveStrengths.ContainsKey(equivalent.MassFrom))
                                {
                                    effectiveStrengths.Add(equivalent.MassFrom, equivalent.MassFrom + " " + element.Unit);
                                }


                            }
                        }
                    }
                }
            }
            return effectiveStrengths;
        }

        /// <summary>
        /// The list keeps first-seen order with no duplicates and no nulls. Undefined comes first
        /// and serves as the "no filter" choice.
        /// </summary>
        private List<GalsavanPackageNormSize?> UpdateNormsize(GalsavanProductPackageCollection galsavanPackages)
        {
            var normSizes = new List<GalsavanPackageNormSize?>();
          
            normSizes.Add(GalsavanPackageNormSize.Undefined);
         


            foreach (GalsavanProductPackage package in galsavanPackages)
            {
                if(package.NormSize!= null && !normSizes.Contains(package.NormSize))
                { 
                    normSizes.Add(package.NormSize);
                }
              

            }
            return normSizes;
        }


        /// <summary>
        /// Set by the SelectedActiveSubstance setter and cleared by Update after the strength list
        /// is rebuilt.
        /// </summary>
        private Boolean isSelectedActiveSubstanceChanged ;

     
        /// <summary>
        /// Always starts again from the full ArvPackages and applies the filters one after another,
        /// so a package must pass all of them. A default KeyValuePair has a null Value, so unset
        /// filters are skipped, just as key 0 and Undefined are.
        /// </summary>
        public void Update()
        {
            ArvPackagesDisplay = ArvPackages;

   
     
            if (SelectedActiveSubstance.Value != null )
            {
                if (SelectedActiveSubstance.Key != 0)
                {
                    // Keeps packages in which some item has an active substance with the selected
                    // MoleculeID; e.g. key 5 keeps only packages that contain molecule 5.
                    ArvPackagesDisplay = new GalsavanProductPackageCollection(ArvPackagesDisplay
                        .Where(p => p.Items.Any(it => it.CompositionElements
                                .Any(ce => ce.Type == GalsavanMoleculeType.ActiveSubstance
                                    && ce.MoleculeID == SelectedActiveSubstance.Key))));


                }

            }
            if (SelectedEffectiveStrength.Value != null )
            {
                if (SelectedEffectiveStrength.Key != 0)
                {
                    // Keeps packages in which any active substance has an equivalent whose
                    // MassFrom equals the selected strength. It checks every active substance, not
                    // only the selected one.
                    ArvPackagesDisplay = new GalsavanProductPackageCollection(ArvPackagesDisplay
                       .Where(p => p.Items.Any(it => it.CompositionElements
                               .Any(ce => ce.Type == GalsavanMoleculeType.ActiveSubstance
                                   && ce.Equivalents.Any(e => e.MassFrom == Convert.ToDecimal(SelectedEffectiveStrength.Key))
                                   ))));

                }
            }

   
            if (SelectedNormSize != null)
            {
                if(SelectedNormSize!= GalsavanPackageNormSize.Undefined)
                {
                    ArvPackagesDisplay = new GalsavanProductPackageCollection(ArvPackagesDisplay
                   .Where(p => p.NormSize == SelectedNormSize));
                }
                
            }
         
           
            // The strength choices are rebuilt from the filtered list only after a substance
            // change, so they show only the strengths still available.
            if (isSelectedActiveSubstanceChanged)
            {
                EffectiveStrengths = UpdateEffectiveStrength(ArvPackagesDisplay);
                isSelectedActiveSubstanceChanged = false;
            }
        }

       
    }
}
