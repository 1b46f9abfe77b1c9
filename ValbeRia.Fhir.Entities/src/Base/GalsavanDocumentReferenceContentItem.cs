using System;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// Attachment of a document reference (FHIR content.attachment).
    /// </summary>
    public class GalsavanDocumentReferenceContentItem : GalsavanEntity
    {
        public GalsavanDocumentReferenceContentType Type { get; set; }

        public byte[] Data { get; set; }

        public int Size { get; set; }

        public string Title { get; set; }

        public DateTime? Creation { get; set; }
    }
}
