namespace ValbeRia.Logging
{
    /// <summary>
    /// Severity of a log entry, as the callers pass it.
    /// </summary>
    public enum LogEntrySeverity
    {
        /// <summary>
        /// Numbered from 0 in declaration order, so inserting or moving a member renumbers every
        /// later one. Warning and WARN, and Error and ERROR, are distinct values.
        /// </summary>
        None,
        Default,
        Trace,
        Debug,
        Low,
        Info,
        Information,
        Informational,
        Notice,
        Message,
        Application,
        Core,
        System,
        Assert,
        Warning,
        WARN,
        Error,
        ERROR,
        Failure,
        FatalError,
        CRITICAL
    }

    /// <summary>
    /// Part of the program a log entry comes from.
    /// </summary>
    public enum LogEntrySource
    {
        /// <summary>
        /// None is 0, the default of an unset field. System and SERVICE, like Ti and TI, are
        /// distinct values.
        /// </summary>
        None,
        Default,
        Unknown,
        Other,
        Misc,
        General,
        Generic,
        Internal,
        Limited,
        Application,
        Client,
        Core,
        Database,
        Engine,
        Fhir,
        Galsavan,
        GalsavanAppData,
        GalsavanData,
        GalsavanLogin,
        GelbeListe,
        GelbeListeClient,
        Gui,
        InstallationProgress,
        Memory,
        ObnoNix,
        Path,
        Prescription,
        PrescriptionManager,
        Presentation,
        Registry,
        RemoteService,
        Scanner,
        Service,
        SERVICE,
        System,
        TI,
        Ti,
        UI,
        UiLoginView,
        UpdateRequest,
        UserInterface,
        UserManagementClient,
        View,
        Vita,
        WPF,
        WcfService,
        ZalvoVel
    }

    /// <summary>
    /// Kind of a log entry.
    /// </summary>
    public enum LogEntryType
    {
        /// <summary>
        /// NotSet is 0 and thus the default of an unset field, while None is 1.
        /// </summary>
        NotSet,
        None,
        Default,
        Undefined,
        Unknown,
        Unspecified,
        General,
        Normal,
        Custom,
        Text,
        Message,
        Info,
        Information,
        Informational,
        Debug,
        Trace,
        Technical,
        Action,
        Application,
        Constructor,
        Initialization,
        Start,
        Operation,
        Options,
        Parse,
        SERVICE,
        Exception,
        ErrorException,
        ERROR,
        BUG,
        Failure
    }
}
