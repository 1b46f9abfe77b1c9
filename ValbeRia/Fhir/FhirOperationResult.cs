namespace ValbeRia.Fhir
{
    /// <summary>
    /// Outcome of an exchange with the practice system's FHIR server.
    /// </summary>
    public enum FhirOperationState
    {
        Ok,
        OK = Ok,
        MinorError,
        /// <summary>The request could not be made or was refused.</summary>
        InvalidApiUsage
    }

    /// <summary>
    /// Result of a FHIR operation: the bundle read (R4 or STU3 entity), its version and the
    /// server's message.
    /// </summary>
    public class FhirOperationResult
    {
        public FhirOperationState State { get; set; }

        public bool IsR4 { get; set; }

        public object Data { get; set; }

        public string Message { get; set; }
    }
}
