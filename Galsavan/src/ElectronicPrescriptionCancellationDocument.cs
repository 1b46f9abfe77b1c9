/*
 * Wraps a TiDocumentWithContent together with its rendered HTML and an identifier so the UI can
 * bind to them; every setter goes through Set from ObservableObject.
 */
namespace Galsavan
{
    using GalsavanData.Ti.Entities;
    using ZalvoVel.UI.Data;

    public class ElectronicPrescriptionCancellationDocument : ObservableObject
    {
        private TiDocumentWithContent _Document;
        private string _Html;
        private bool _IsCanceled;
        private string _BSNR;

        public TiDocumentWithContent Document { get => _Document; set => Set(ref _Document, value); }
        public string Html { get => _Html; set => Set(ref _Html, value); }
        /// <summary>
        /// Identifier is stored in the _BSNR field.
        /// </summary>
        public string Identifier { get => _BSNR; set => Set(ref _BSNR, value); }

        public ElectronicPrescriptionCancellationDocument(TiDocumentWithContent document)
        {
            Document = document;
        }
    }
}
