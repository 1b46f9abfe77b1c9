using System;
using System.Text;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.R4.Helper;
using ZalvoVel.Extensions;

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

        /// <summary>
        /// The attachment as text: MIME type from Type, title and the data decoded as UTF-8.
        /// </summary>
        [JsonIgnore]
        public GalsavanAttachment Attachment => new GalsavanAttachment
        {
            ContentType = Type == GalsavanDocumentReferenceContentType.unknown ? null : Type.GetDescription(),
            Title = Title,
            Data = Data == null ? null : Encoding.UTF8.GetString(Data)
        };
    }
}
