/*
 * Models one comment on a request, with author, creation time and an optional edit time. Setters
 * are internal, so only code in this assembly builds or changes it. Create always starts a comment
 * unedited, and Update replaces the text and stamps a modification time, which IsEdited then
 * reads.
 */
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Values;
using Volo.Abp.MultiTenancy;

namespace Melteria.RequestsPortal.Requests
{
    public class CommentValueObject : ValueObject, IHasCreationTime, IHasModificationTime
    {
        public Guid RequestId { get; internal set; }

        public string Text { get; internal set; }

        public Guid CreatorId { get; internal set; }

        public string CreatorName { get; internal set; }

        public DateTime CreationTime { get; internal set; }

        public DateTime? LastModificationTime { get; internal set; }

        /// <summary>
        /// True once Update has run at least once, since Create always leaves LastModificationTime
        /// null.
        /// </summary>
        public bool IsEdited => LastModificationTime.HasValue;

        private CommentValueObject() { }

        public static CommentValueObject Create(
            Guid requestId,
            string text,
            Guid creatorId,
            string creatorName,
            DateTime creationTime)
        {
            return new CommentValueObject
            {
                RequestId = requestId,
                Text = text,
                CreatorId = creatorId,
                CreatorName = creatorName,
                CreationTime = creationTime,
                LastModificationTime = null
            };
        }

        public void Update(string text, DateTime lastModificationTime)
        {
            Text = text;
            LastModificationTime = lastModificationTime;
        }

        /// <summary>
        /// Equality uses request id, text, creator id and creation time. CreatorName and
        /// LastModificationTime are left out, so an edit changes equality only through the new
        /// text.
        /// </summary>
        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return RequestId;
            yield return Text;
            yield return CreatorId;
            yield return CreationTime;
        }
    }
}
