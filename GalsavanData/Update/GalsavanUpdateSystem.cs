namespace GalsavanData.Update
{
    /// <summary>
    /// The parts the update server delivers. D4D/D4C, Data4Doc/Data4Care and Galsavan/Acd are the
    /// names the program uses for its two editions' application packages.
    /// </summary>
    public enum GalsavanUpdateSystem
    {
        Galsavan,
        Acd,
        Data4Doc,
        Data4Care,
        D4D,
        D4C,
        GalsavanAppClient,
        Data4CareAppClient,
        Pro,
        ProMeso,
        Server,
        Loader,
        UpdateService,
    }
}
