using System;
using System.Linq;
using System.Threading.Tasks;
using GalsavanData.Data;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using GalsavanStubs.Data;
using Microsoft.AspNetCore.Builder;
using ValbeRia.Cache;
using ValbeRia.Rest;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// Starts the drug-data stand-in once on a free port for the data service tests.
    /// </summary>
    public sealed class DataServerFixture : IAsyncLifetime
    {
        private WebApplication _App;

        public string Url { get; private set; }

        public DataServiceClient CreateClient() => new DataServiceClient(Url, Url, "4711", null, null, new MemoryCacheProvider());

        /// <summary>
        /// xunit creates the fixture once per test class, so every test in DataServiceTests shares
        /// one server.
        /// </summary>
        public async Task InitializeAsync()
        {
            (_App, Url) = await StandIns.StartOnFreePort(DataServer.Create);
        }

        public async Task DisposeAsync() => await _App.DisposeAsync();
    }

    public class DataServiceTests : IClassFixture<DataServerFixture>
    {
        private readonly DataServerFixture _Server;

        public DataServiceTests(DataServerFixture server)
        {
            _Server = server;
        }

        [Fact]
        public void SearchFindsTheMatchingProductsWithoutSamplePackages()
        {
            var client = _Server.CreateClient();
            var products = client.SearchProducts("ibuprofen");

            // Sorted so the test does not depend on the order the server returns.
            Assert.Equal(new[] { 101, 102 }, products.Select(product => product.Id).OrderBy(id => id));
            Assert.All(products, product => Assert.Contains("Ibuprofen", product.Name));
            // Sample packages must be filtered out of every product, not just left unmarked.
            Assert.DoesNotContain(products.SelectMany(product => product.Packages), package => package.IsSample);
            // Search results carry ActiveComponent, while the package lookups below carry
            // MoleculeComponent.
            Assert.Equal(GalsavanMoleculeType.ActiveComponent, products.First().Items.First().CompositionElements.First().Type);
            // Each term on its own, as DataValidation.SearchProducts checks them.
            Assert.Equal(102, Assert.Single(client.SearchProducts("ibuprofen 600")).Id);
        }

        [Fact]
        public void PackagesOfAMoleculeOrCatalogueCodeCarryTheirActiveComponents()
        {
            var client = _Server.CreateClient();

            var byMolecule = client.GetPackagesByMolecule(new[] { 1 }, null, null, false);
            var byCatalog = client.GetPackagesByCatalogEntry("N02BE01", null, null, false);

            // No sorting here, so the returned order is part of what is checked.
            Assert.Equal(new[] { "10000011", "10000012", "10000021", "10000022" }, byMolecule.Select(package => package.Pzn));
            // Single throws unless every package has exactly one item with exactly one composition
            // element.
            Assert.All(byMolecule.Concat(byCatalog), package => Assert.Equal(GalsavanMoleculeType.MoleculeComponent, package.Items.Single().CompositionElements.Single().Type));
        }

        [Fact]
        public void ReleaseManagementOffersTheReleasedPackagesForOneNotReleased()
        {
            var client = _Server.CreateClient();

            var notReleased = client.GetRmAlternativePackages(1012, null);

            // Package 1012 is not released. Its only alternative is 10000011, the PZN of package
            // 1011 (see the house-list test).
            Assert.Equal((GalsavanRmStatusCode.NotReleased, "10000011"), (notReleased.Status, notReleased.Packages.Single().Pzn));
            // A released package reports status None rather than an empty alternative list.
            Assert.Equal(GalsavanRmStatusCode.None, client.GetRmAlternativePackages(1011, null).Status);
        }

        [Fact]
        public void ScannedMedPlanPageCarriesItsPagePlanIdAndUnknownPzns()
        {
            // U becomes the identification name, and a and z become the page and page count.
            // 99999999 is no known package, so it must come back in unknownPzns.
            var code = "<MP v=\"026\" U=\"ABC123\" a=\"2\" z=\"3\"><P g=\"Erika\" f=\"Muster\" b=\"19700101\"/><S><M p=\"10000011\" m=\"1\"/><M p=\"99999999\"/></S></MP>";

            var plan = _Server.CreateClient().DecodeMedPlan(new[] { code }, out var unknownPzns);

            Assert.Equal("ABC123", plan.Identification.IdentificationName);
            Assert.Equal((2, 3), (plan.Blocks.First().Page, plan.Blocks.First().PageCount));
            Assert.Equal(new[] { "99999999" }, unknownPzns);
        }

        [Fact]
        public void EncodedMedPlanDecodesBackToItsPatientAndPzns()
        {
            var client = _Server.CreateClient();
            // One and a half tablets: Number 1 with Fraction Half must read back as 1.5.
            var entries = new[] { "10000011", "10000021" }.Select(pzn => new GalsavanMedPlanBlockEntry { Type = GalsavanMedPlanBlockEntryType.Single, Pzn = pzn, Dosage = new Dosage { Dosage1 = new DosageValue { Number = 1, Fraction = DosageFraction.Half } } }).ToList();
            // The second entry swaps the default dosage for free text, which must survive
            // encoding.
            entries[1].Dosage = new Dosage(DosageMode.FreeText) { Text = "bei Bedarf" };
            entries.Add(new GalsavanMedPlanBlockEntry { Type = GalsavanMedPlanBlockEntryType.FreeText, AdditionalText = "Nicht mit Alkohol einnehmen" });
            var plan = new GalsavanMedPlan { Patient = new GalsavanMedPlanPatient { FirstName = "Erika", LastName = "Muster" }, Blocks = new GalsavanMedPlanBlockCollection { new GalsavanMedPlanBlock { Entries = new GalsavanMedPlanBlockEntryCollection(entries) } } };

            var document = client.CreateMedPlanDocument(plan);
            var printed = client.DecodeMedPlan(document.CarrierSegments, out _);
            var electronic = client.DecodeEMedPlan(document.CarrierSegmentsEmp, out _);

            // The free-text entry has no Pzn, so its text takes its place. The printed and
            // electronic carriers must both yield the same patient and entries.
            Assert.All(new[] { printed, electronic }, decoded => Assert.Equal(("Erika", "Muster", "10000011 10000021 Nicht mit Alkohol einnehmen"), (decoded.Patient.FirstName, decoded.Patient.LastName, string.Join(" ", decoded.Blocks.SelectMany(block => block.Entries).Select(entry => entry.Pzn ?? entry.AdditionalText)))));
            Assert.Equal(1.5m, printed.Blocks.First().Entries.First().Dosage.Dosage1.Number);
            Assert.Equal("bei Bedarf", printed.Blocks.First().Entries[1].Dosage.Text);
            // Latin1 maps every byte to one character, so the binary PDF decodes without loss and
            // its texts are searched as stored.
            var pdf = System.Text.Encoding.Latin1.GetString(document.Pdf);
            Assert.True(pdf.StartsWith("%PDF") && pdf.Contains("bei Bedarf") && pdf.Contains("Nicht mit Alkohol einnehmen"));
        }

        [Fact]
        public void HouseListPackagesAddedAreReadBackAndCanBeRemoved()
        {
            var client = _Server.CreateClient();

            client.AddHouseListPackages(7, new[] { 1011, 1051 });
            Assert.Equal(new[] { "10000011", "10000051" }, client.GetPackagesHouseList(7, "721234500", null, false).Select(package => package.Pzn).OrderBy(pzn => pzn));
            // The thin products of the practice mark the packages of its house list.
            Assert.Equal(new[] { true, false }, client.GetThinProductsById(new[] { 101 }, null, "721234500", null).Single().Packages.Select(package => package.ComputedIsHouseList));

            // Removing 1011 must leave 1051 untouched.
            client.DeleteHouseListPackages(7, new[] { 1011 });
            Assert.Equal(new[] { "10000051" }, client.GetHouseListEntries(7).Entries.Select(entry => entry.Pzn));
            // One log entry per change: two additions, then the removal.
            Assert.Equal(new[] { "enthalten", "enthalten", "nicht enthalten" }, client.GetHouselistChangeLog(7).SelectMany(log => log.Entries).Select(entry => entry.NewValue));
        }

        [Fact]
        public void InteractionIsFoundBetweenTwoProductsWithTheMedicSession()
        {
            var client = _Server.CreateClient();
            // One session is reused for both queries.
            var session = client.CreateMedicSession("arzt", "geheim");

            var interactions = client.GetInteractions(session, new[] { 105, 106, 107 }, GalsavanInteractionSeverity.NoInfo);

            var interaction = Assert.Single(interactions);
            // Only 105 and 106 interact, reported with 105 first. 107 adds nothing.
            Assert.Equal((105, 106), (interaction.ProductId1, interaction.ProductId2));
            Assert.Equal(GalsavanInteractionSeverity.Contraindicated, interaction.SeverityId);
            // No interaction gives an empty list, not null.
            Assert.Empty(client.GetInteractions(session, new[] { 101, 107 }, GalsavanInteractionSeverity.NoInfo));
        }

        [Fact]
        public void ServerThatDoesNotAnswerRaisesRestExceptionAndIsNotAvailable()
        {
            // Nothing answers at this URL, so no response is ever received.
            var client = new DataServiceClient(StandIns.DeadUrl(), null, null, null, null, new MemoryCacheProvider());

            // TestConnection reports NotAvailable instead of throwing.
            Assert.Equal(DataServiceClientAvailability.NotAvailable, client.TestConnection());
            var exception = Assert.Throws<RestException>(() => client.GetProductsByPzn(new[] { "10000011" }));
            // Status 0 means no HTTP answer arrived at all.
            Assert.Equal(0, exception.ResponseStatusCode);
        }
    }
}
