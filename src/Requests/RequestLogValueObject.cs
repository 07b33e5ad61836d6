/*
 * Captures one entry in a request's history: status, action, an optional description, who acted
 * and when. RequestEntity creates entries through Create and appends them with AddLog. Equality
 * uses request id, status, action and creation time, so entries that differ only in description or
 * creator compare equal.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests
{
    public class RequestLogValueObject : ValueObject, IHasCreationTime
    {
        public Guid RequestId { get; internal set; }
        public RequestStatusEnum Status { get; internal set; }
        /// <summary>
        /// Create never sets this property, so it stays null on entries built by the factory.
        /// </summary>
        public EscalateValueObject EscalatedTo { get; internal set; }
        public RequestLogActionEnum Action { get; internal set; }
        public string? ActionDescription { get; internal set; }
        public Guid CreatorId { get; internal set; }
        public string CreatorName { get; internal set; }
        public DateTime CreationTime { get; internal set; }

        private RequestLogValueObject() { }

        public static RequestLogValueObject Create(CreateRequestLogArgs args)
        {
            return new RequestLogValueObject
            {
                RequestId = args.RequestId,
                Status = args.Status,
                Action = args.Action,
                ActionDescription = args.ActionDescription,
                CreatorId = args.CreatorId,
                CreatorName = args.CreatorName,
                CreationTime = args.CreationTime
            };
        }

        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return RequestId;
            yield return Status;
            yield return Action;
            yield return CreationTime;
        }
    }
}
