namespace Galsavan
{
    /// <summary>
    /// Texts the settings views show through x:Static.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// These are constants, not properties, because x:Static reads them. A C# const is copied
        /// into every assembly that uses it, so changing a text means rebuilding those assemblies.
        /// </summary>
        public const string CmdSave = "Speichern";
        public const string CmdCancel = "Abbrechen";
        public const string DevicePrinter = "Rezeptdrucker";
        public const string DeviceScanner = "Scanner";
        public const string Printing = "Drucken";
        public const string EnablePrinting = "Drucken aktivieren";
        public const string PrinterName = "Drucker";
        public const string NumberOfCopies = "Anzahl Kopien";
        /// <summary>
        /// The Pin texts are labels for prescription kinds in the printer settings.
        /// </summary>
        public const string PinInsured = "Kassenrezept";
        public const string PinPrivate = "Privatrezept";
        public const string PinCashPayment = "Grünes Rezept";
        public const string PinNarcotic = "BtM-Rezept";
        public const string PinThalidomide = "T-Rezept";
        public const string Scanner = "Scanner";
        public const string ScannerName = "Scanner";
        public const string ScannerInput = "Scannen Sie einen Medikationsplan in das Eingabefeld, um den Scanner zu erkennen.";
        public const string UserSettings = "Benutzereinstellungen";
    }
}
