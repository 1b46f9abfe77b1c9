namespace ValbeRia.Fhir.Entities.R4.Base
{
    /// <summary>
    /// Base of the R4 entities; carries the shared URLs of ValbeRia.Fhir.Entities.Base.GalsavanEntity.
    /// </summary>
    public abstract class GalsavanEntity : ValbeRia.Fhir.Entities.Base.GalsavanEntity
    {
    }
}
