using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using GalsavanData.Ti;
using GalsavanData.Ti.Enums;
using ValbeRia.Fhir;
using Xunit;
using R4 = ValbeRia.Fhir.Entities.R4;

namespace Galsavan.Tests
{
    /// <summary>
    /// TiClient and FhirClient against their stand-ins (stubs/TiServer, FhirServer), each started
    /// in-process on a free port. CareClient is covered by JobsLicenceCareHelpTests.
    /// </summary>
    public class TiFhirCareTests
    {
        /// <summary>
        /// Every test here uses the same practice login; only the password varies, through the
        /// optional argument.
        /// </summary>
        private static TiClient Ti(string url, string password = "easyti-test") => new TiClient(url, new TiConnectionData("praxis", password));

        [Fact]
        public async Task FhirBundleFromPvsIsReadAndAnswerIsStored()
        {
            // Each test gets its own server on a free port, so tests running in parallel share no
            // state.
            var (app, url) = await StandIns.StartOnFreePort(GalsavanStubs.Fhir.FhirServer.Create);
            // Disposing stops the server when the test ends.
            await using var _ = app;
            using var http = new HttpClient();
            var pvsBundle = new R4.GalsavanBundlePvsGalsavan { GalsavanOrganization = new R4.GalsavanOrganization { Name = "Praxis Beispiel", OrganizationIdentifier = "123456789" } };
            var put = new StringContent(pvsBundle.ToJson());
            // The bundle is sent as FHIR JSON of version 4.0, and the read below is checked to
            // come back as R4.
            put.Headers.ContentType = MediaTypeHeaderValue.Parse("application/fhir+json; fhirVersion=4.0");
            (await http.PutAsync(url + "/Bundle/start-1", put)).EnsureSuccessStatusCode();
            var client = new FhirClient(new FhirConnectionData(url, false, null, null));

            var read = client.GetBundleFromServer("start-1");
            var saved = client.SaveBundleToServer(null, new R4.GalsavanBundleGalsavanPvs(url) { BundlePvsGalsavanIdentifier = "start-1-answer" }, true);

            Assert.Equal(FhirOperationState.Ok, read.State);
            Assert.True(read.IsR4);
            Assert.Equal("Praxis Beispiel", Assert.IsType<R4.GalsavanBundlePvsGalsavan>(read.Data).GalsavanOrganization.Name);
            Assert.Equal(FhirOperationState.Ok, saved.State);
            Assert.Contains("start-1-answer", await http.GetStringAsync(url + "/Bundle"));
            Assert.True(client.DeleteBundleFromServer("start-1"));
            // After deletion the read gives null rather than a failed state.
            Assert.Null(client.GetBundleFromServer("start-1"));
        }

        [Fact]
        public async Task WrongPinIsRefused()
        {
            var (app, url) = await StandIns.StartOnFreePort(GalsavanStubs.Ti.TiServer.Create);
            await using var _ = app;
            var client = Ti(url);
            var smcb = client.GetCardInfos().Data.Single(card => card.CardType == TiCardType.SmbCard);
            // The PIN is typed at the terminal before the client asks for verification; 000000 is
            // the wrong PIN here.
            StandIns.TypePinAtTerminal(url, smcb.CardHandle, "000000");

            Assert.Equal(TiPinOperationResult.Rejected, client.VerifyPinByCardHandleAndPinType(smcb.CardHandle, TiPinType.PIN_SMC));
            // After a rejection the card still needs its PIN.
            Assert.Equal(TiPinStatus.Required, client.GetPinStateByCardHandleAndPinType(smcb.CardHandle, TiPinType.PIN_SMC));
        }
    }
}
