using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Galsavan.ViewModels.Content;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// The jobs of search, catalogues and prescribing through the program's DataLookup and
    /// content view models, against the data stand-in that config.ini names. Their WPF-only paths
    /// (views, popups, PrescriptionModel's sending) are not run here.
    /// </summary>
    public class JobsSearchPrescribingTests
    {
        // The view models hand their results back through Async.Run; without a UI thread that is the
        // thread pool, so the tests wait for the property to be filled.
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void ProductSearchAutoCompleteListsProductsAndSubstances()
        {
            StandIns.EnsureStarted();

            DataLookup.UpdateProductSearchAutoCompleteCache();

            Assert.Contains("Ibuprofen Galsa 400 mg Filmtabletten", DataLookup.ProductSearchAutoComplete);
            Assert.Contains("Ibuprofen", DataLookup.HmvSearchAutoComplete);
        }

        [Fact]
        public void SearchTermShorterThanThreeCharactersIsRefusedUnlessACatalogueNarrowsIt()
        {
            Assert.False(DataValidation.SearchProducts("ib pr", false));
            Assert.True(DataValidation.SearchProducts("ib", true));
        }

        [Fact]
        public void AtcCodeAndIcdNameSearchKeepTheMatchUnderItsGroup()
        {
            StandIns.EnsureStarted();
            var atc = new ContentCatalogViewModel { CatalogType = CatalogType.Atc };
            var icd = new ContentCatalogViewModel { CatalogType = CatalogType.Icd };

            Assert.True(atc.SetSearchText("m01ae01"));
            Assert.True(icd.SetSearchText("Kreuzschmerz"));

            WaitFor(() => atc.ItemCount == 1 && icd.ItemCount == 1);
            var group = Assert.Single(atc.Catalog);
            Assert.Equal(("M", false, "M01AE01", true), (group.Code, group.IsVisible, group.Children.Single().Code, group.Children.Single().IsVisible));
            Assert.Equal("M54.5", Assert.Single(icd.Catalog).Children.Single().Code);
        }

        [Fact]
        public void ChoosingTheOpenTabAgainShowsItsListInsteadOfTheDetails()
        {
            StandIns.EnsureStarted();
            var content = new MainWindowContentViewModel();
            content.SetSelectedSearchOption(ContentSearchOptionKey.Atc);
            content.SelectedSearchOption.DetailsVisible = true;

            // As the catalogue's and the details' links do for the tab they show.
            content.SetSelectedSearchOption(ContentSearchOptionKey.Atc);

            Assert.False(content.SelectedSearchOption.DetailsVisible);
        }

        [Fact]
        public void MoleculeSearchFindsSubstanceAndSelectingItBuildsTheSearchModes()
        {
            StandIns.EnsureStarted();
            var molecules = new ContentMoleculesViewModel();

            Assert.True(molecules.SetSearchText("Ibu"));
            WaitFor(() => molecules.Molecules != null);
            var ibuprofen = Assert.Single(molecules.Molecules);
            molecules.SelectMoleculeCommand.Execute(ibuprofen);

            Assert.Equal("Ibuprofen", molecules.SelectedMolecules.Single().Name);
            Assert.Empty(molecules.Molecules);
            Assert.Equal("Monopräparate mit Ibuprofen", molecules.SearchModeSingleHint);
            Assert.False(molecules.CanSearchMultipleExclusive);
        }

        [Fact]
        public void AidsTreeRegisteredAsTheTabLoadsItIsSearchedByNameAndCode()
        {
            StandIns.EnsureStarted();
            var hmv = new ContentHmvViewModel();
            // As ContentHmv_IsVisibleChanged does: every node of the four levels is registered.
            foreach (var group in Singletons.Session.DataServiceClient.GetHaevgAuxiliaryTree(0, 0, false))
            {
                hmv.AddHmvEntity(group.Name, group.Code, "group");
                foreach (var place in group.HaevgAuxiliaryPlaces)
                {
                    hmv.AddHmvEntity(place.Name, place.Code, "place");
                    foreach (var subGroup in place.HaevgAuxiliarySubGroups)
                    {
                        hmv.AddHmvEntity(subGroup.Name, subGroup.Code, "subGroup");
                        foreach (var type in subGroup.HaevgAuxiliaryTypes)
                            hmv.AddHmvEntity(type.Name, type.Code, "type");
                    }
                }
            }

            Assert.True(hmv.SetSearchText("gehstütze"));
            Assert.Equal(new[] { "10.50.04", "10.50.04.0" }, hmv.FoundEntities.Select(entity => entity.Code));
            Assert.True(hmv.SetSearchText("15.25"));
            Assert.Equal(new[] { "place", "subGroup", "type" }, hmv.FoundEntities.Select(entity => entity.Level));
        }

        [Fact]
        public void IwwTreeOfThePracticeNestsIndicationsAndTheirSubstances()
        {
            StandIns.EnsureStarted();

            var indication = Assert.Single(Singletons.Session.DataServiceClient.GetIwwTree("721234500"));

            Assert.Equal("Ibuprofen", indication.Children.Single().Molecules.Single().Name);
            // A region without IWW data: the service's error code 8.
            Assert.Equal(8, Assert.Throws<GalsavanData.DataService.DataServiceException>(() => Singletons.Session.DataServiceClient.GetIwwTree("011234500")).ErrorCode);
        }

        [Fact]
        public void RedHandLettersOfTheMedicSessionAreFilteredAndSorted()
        {
            StandIns.EnsureStarted();
            var client = Singletons.Session.DataServiceClient;
            var letters = new ContentRedHandLettersViewModel { Letters = client.GetRedHandLetters(client.CreateMedicSession("arzt", "geheim")) };

            letters.SetSearchText("laktat");
            Assert.Equal(9002, Assert.Single(letters.FilteredLetters).Id);

            letters.SetSearchText(null);
            letters.SortResult(letters.Columns[1]);
            Assert.Equal(new[] { "Clarithromycin", "Metformin" }, letters.FilteredLetters.Select(letter => letter.NameShort));
        }

        [Fact]
        public void DigaCacheLinksModulesToTheirAppAndIndicationsToTheIcdCatalogue()
        {
            StandIns.EnsureStarted();

            var module = DataLookup.DigaCache.SelectMany(diga => diga.Modules).Single(m => m.Id == 11);

            Assert.Equal("Galsa Mood", module.Diga.Name);
            Assert.Equal("Mittelgradige depressive Episode", module.PrescriptionUnits.Single().IndicationsCatalog.Single().Name);
            // The document link points at the serving host and gives the PDF.
            var url = module.Diga.Documents.Single().Url;
            Assert.Equal(Config.ServerConfig.ProUrl + "binaries/DIGA/galsa-mood-gebrauchsanweisung.pdf", url);
            using var http = new System.Net.Http.HttpClient();
            Assert.StartsWith("%PDF", http.GetStringAsync(url).Result);

            // Prescribed in R4, the unit's contraindications go out as contraindications.
            var bundle = new ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs(Config.ServerConfig.ProUrl);
            typeof(PrescriptionModel).GetNestedType("FhirHelper", System.Reflection.BindingFlags.NonPublic).GetMethod("CreateR4MedicationDiGA")
                .Invoke(null, new object[] { new PrescriptionItem(null, 0, "19000011", "Galsa Mood 90 Tage"), module, bundle });
            Assert.Equal("F20.0", Assert.Single(Assert.Single(bundle.MedicationDigas).Contraindications).Code);
        }
    }
}
