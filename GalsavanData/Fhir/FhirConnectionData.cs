namespace ValbeRia.Fhir
{
    /// <summary>
    /// Address and login of the practice system's (PVS) FHIR interface.
    /// </summary>
    public class FhirConnectionData
    {
        public FhirConnectionData(string baseUrl, bool isTlsConnection, string username, string password)
        {
            BaseUrl = baseUrl;
            IsTlsConnection = isTlsConnection;
            Username = username;
            Password = password;
        }

        public string BaseUrl { get; set; }

        public bool IsTlsConnection { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
