/*
 * Links a file id and file name to a request. RequestEntity stamps each attachment with its own
 * id, so GetAttachedFilesByRequestId can filter on RequestId. Equality covers all three fields.
 */
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests
{
    public class RequestAttachmentFileValueObject : ValueObject
    {
        public Guid RequestId { get; internal set; }
        public Guid FileId { get; internal set; }
        public string FileName { get; internal set; }

        private RequestAttachmentFileValueObject() { }

        public static RequestAttachmentFileValueObject Create(Guid requestId, Guid fileId, string fileName)
        {
            return new RequestAttachmentFileValueObject
            {
                RequestId = requestId,
                FileId = fileId,
                FileName = fileName
            };
        }
        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return RequestId;
            yield return FileId;
            yield return FileName;
        }
    }
}
