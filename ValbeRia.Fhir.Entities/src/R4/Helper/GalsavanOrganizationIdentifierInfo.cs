namespace ValbeRia.Fhir.Entities.R4.Helper
{
    /// <summary>
    /// An identifier system an organization may be known by, with its identifier type code.
    /// </summary>
    public class GalsavanOrganizationIdentifierInfo
    {
        public GalsavanOrganizationIdentifierInfo(string systemUrl, string typeCode)
        {
            SystemUrl = systemUrl;
            TypeCode = typeCode;
        }

        public string SystemUrl { get; }

        public string TypeCode { get; }
    }
}
