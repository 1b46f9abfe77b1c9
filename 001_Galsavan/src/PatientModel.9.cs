namespace Galsavan
{
    using ZalvoVel.UI.Data;

    public sealed partial class PatientModel : ObservableObject
    {
    }
}
