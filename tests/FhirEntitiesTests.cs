using System;
using System.Linq;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.Base;
using Xunit;
using R4 = ValbeRia.Fhir.Entities.R4;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan.Tests
{
    /// <summary>
    /// PVS bundles read from FHIR JSON into the entities and written back (R4 and STU3), and the
    /// checks the program applies to a received bundle.
    /// </summary>
    public class FhirEntitiesTests
    {
        /// <summary>
        /// Each test replaces CONTEXT with its own start-up context. The Basic entry is of a type
        /// the bundle does not map, and reading must not fail on it. birthDate holds only year and
        /// month, and the weight is given in grams.
        /// </summary>
        private const string PvsBundleJson = @"{
  ""resourceType"": ""Bundle"", ""id"": ""b-1"", ""type"": ""collection"",
  ""entry"": [
    { ""resource"": { ""resourceType"": ""Composition"", ""id"": ""c-1"",
        ""extension"": [ { ""url"": ""https://fhir.kbv.de/StructureDefinition/KBV_EX_PVS_StartUpContext"", ""system"": ""https://fhir.kbv.de/CodeSystem/KBV_CS_PVS_StartUpContext"", ""code"": ""CONTEXT"" } ] } },
    { ""resource"": { ""resourceType"": ""Patient"", ""id"": ""p-1"",
        ""name"": [ { ""family"": ""Muster"", ""given"": [ ""Erika"" ] } ],
        ""address"": [ { ""streetName"": ""Hauptstraße"", ""houseNumber"": ""5"", ""postalCode"": ""10115"", ""city"": ""Berlin"", ""country"": ""D"" } ],
        ""birthDate"": ""1964-08"", ""gender"": ""female"", ""insuranceId"": ""A123456789"" } },
    { ""resource"": { ""resourceType"": ""Practitioner"", ""id"": ""pr-1"", ""name"": [ { ""family"": ""Arzt"", ""given"": [ ""Hans"" ] } ],
        ""identifier"": [ { ""system"": ""https://fhir.kbv.de/NamingSystem/KBV_NS_Base_ANR"", ""value"": ""838382202"" } ] } },
    { ""resource"": { ""resourceType"": ""Organization"", ""id"": ""o-1"", ""name"": ""Praxis Arzt"", ""bsnr"": ""031234567"" } },
    { ""resource"": { ""resourceType"": ""Coverage"", ""id"": ""cov-1"", ""iknr"": ""109500969"", ""insuranceProvider"": ""gkv"" } },
    { ""resource"": { ""resourceType"": ""Observation"", ""meta"": { ""profile"": [ ""https://fhir.kbv.de/StructureDefinition/KBV_PR_Base_Observation_Body_Weight"" ] }, ""value"": 72500, ""unit"": ""gram"" } },
    { ""resource"": { ""resourceType"": ""Basic"", ""id"": ""ignored"" } }
  ]
}";

        [Fact]
        public void R4PvsBundleIsReadFromFhirJsonAndWrittenBack()
        {
            // Context "1" must map to Context1.
            var bundle = GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>(PvsBundleJson.Replace("CONTEXT", "1"));

            Assert.Equal("b-1", bundle.Identifier);
            var patient = bundle.GalsavanPatient;
            // A partial date keeps Year and Month, with no day filled in.
            Assert.Equal(("Erika", "Muster", 1964, 8), (patient.HumanName.FirstNames.Single(), patient.HumanName.LastName, patient.Birthday.Year.Value, patient.Birthday.Month.Value));
            Assert.Equal(GalsavanPatientGender.Female, patient.Gender);
            Assert.Equal(("838382202", "031234567", "109500969"), (bundle.Lanr, bundle.Bsnr, bundle.Iknr));
            Assert.Equal((72500m, GalsavanObservationWeightUnit.Gram), (bundle.GalsavanPatientWeight.Value, bundle.GalsavanPatientWeight.Unit));
            Assert.Equal(FhirStartUpContext.Context1, bundle.FhirCallContext());

            var again = GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>(bundle.ToJson());

            // Reading and writing again must give identical JSON, so nothing is lost or added on a
            // round trip.
            Assert.Equal(bundle.ToJson(), again.ToJson());
            Assert.Equal(("Hauptstraße", "5"), (again.GalsavanPatient.Address.Street, again.GalsavanPatient.Address.HouseNumber));
            // entry[1] is the Patient. Its birthDate must be written back with month precision.
            Assert.Equal("1964-08", Newtonsoft.Json.Linq.JObject.Parse(again.ToJson()).SelectToken("entry[1].resource.birthDate").ToString());
        }

        [Fact]
        public void Stu3PvsBundleIsReadFromFhirJsonAndWrittenBack()
        {
            // The same JSON reads into the STU3 entities when it carries context 3.
            var bundle = GalsavanBundle.FromJson<Stu3.GalsavanBundlePvsGalsavan>(PvsBundleJson.Replace("CONTEXT", "3"));

            Assert.Equal("Arzt", bundle.GalsavanPractitionerIssuing.HumanName.LastName);
            // The issuing practitioner must be the STU3 type, not the R4 one.
            Assert.IsType<Stu3.GalsavanPractitioner>(bundle.GalsavanPractitionerIssuing);
            Assert.Equal("109500969", bundle.GalsavanCoverage.Iknr);

            var again = GalsavanBundle.FromJson<Stu3.GalsavanBundlePvsGalsavan>(bundle.ToJson());

            Assert.Equal(bundle.ToJson(), again.ToJson());
        }

        [Fact]
        public void AnswerBundleIsWrittenAsFhirEntries()
        {
            var answer = new R4.GalsavanBundleGalsavanPvs("http://127.0.0.1:5108") { BundlePvsGalsavanIdentifier = "b-1" };
            answer.MedicationPZNs.Add(new R4.GalsavanMedicationPZN { Identifier = "m-1", PZN = "01234567", TradeName = "Ibuprofen 400" });
            // The arguments are the patient, role, coverage and medication ids. m-1 refers to the
            // MedicationPZN added above.
            answer.MedicationRequests.Add(new R4.GalsavanMedicationRequest("p-1", "role-1", "cov-1", "m-1") { Identifier = "mr-1" });

            var read = GalsavanBundle.FromJson<R4.GalsavanBundleGalsavanPvs>(answer.ToJson());

            Assert.Equal("01234567", read.MedicationPZNs.Single().PZN);
            // The references must survive writing and reading back.
            Assert.Equal(("p-1", "m-1"), (read.MedicationRequests.Single().PatientIdentifier, read.MedicationRequests.Single().MedicationReference));
        }

        [Fact]
        public void ReceivedBundleFailsTheChecks()
        {
            // A context outside 1 to 12 is refused by the program (PatientModel.TransferPatientData).
            var bundle = GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>(PvsBundleJson.Replace("CONTEXT", "13"));
            // An unknown context maps to Unknown_None, yet the raw value stays readable on the
            // Composition.
            Assert.Equal(FhirStartUpContext.Unknown_None, bundle.FhirCallContext());
            Assert.Equal("13", bundle.GalsavanComposition.FhirStartUpContext);

            // JSON that is not a Bundle is refused with the same FormatException as text that is
            // not JSON at all.
            Assert.Throws<FormatException>(() => GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>(@"{ ""resourceType"": ""Patient"" }"));
            Assert.Throws<FormatException>(() => GalsavanBundle.FromJson<R4.GalsavanBundlePvsGalsavan>("kein json"));
        }
    }
}
