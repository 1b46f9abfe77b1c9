namespace Galsavan
{
    /// <summary>
    /// The other half of Ti: the key-table codes of a patient's special group (BPG) and disease
    /// management programme (DMP) as the e-prescription carries them.
    /// </summary>
    public static partial class Ti
    {
        /// <summary>
        /// easyTI from the e-prescription workflow 1.4 on takes the two-digit KBV code ("06"),
        /// older versions the plain number ("6"). None gives no code.
        /// </summary>
        private static string GetBpg(PatientBpg bpg, bool isEasyTiVersionSupportsERezeptWorkflow14)
        {
            return bpg == PatientBpg.None ? null : FormatCode((int)bpg, isEasyTiVersionSupportsERezeptWorkflow14);
        }

        private static string GetDmp(PatientDmp dmp, bool isEasyTiVersionSupportsERezeptWorkflow14)
        {
            return dmp == PatientDmp.None ? null : FormatCode((int)dmp, isEasyTiVersionSupportsERezeptWorkflow14);
        }

        private static string FormatCode(int code, bool twoDigits)
        {
            return twoDigits ? code.ToString("00") : code.ToString();
        }
    }
}
