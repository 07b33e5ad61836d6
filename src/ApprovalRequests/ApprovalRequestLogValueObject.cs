/*
 * Records one status change of an approval request as a value object. Create copies each field
 * from a CreateApprovalRequestLogArgs into a privately constructed instance, and equality is
 * decided by the values GetAtomicValues yields. The setters are internal, so code in the same
 * assembly can still change fields after creation.
 */
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using System;
using System.Collections.Generic;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests
{
    public class ApprovalRequestLogValueObject : ValueObject, IHasCreationTime
    {
        public Guid ApprovalRequestId { get; internal set; }
        public ApprovalStatusEnum PreviousStatus { get; internal set; }
        public ApprovalStatusEnum NewStatus { get; internal set; }
        public string CreatorId { get; internal set; }
        public string CreatorName { get; internal set; }
        public DateTime CreationTime { get; internal set; }
        public string ActionDescription { get; internal set; }

        private ApprovalRequestLogValueObject()
        {
        }

        /// <summary>
        /// Nothing is validated here: null strings and a default CreationTime are stored as given,
        /// and a null args throws as soon as its first property is read.
        /// </summary>
        public static ApprovalRequestLogValueObject Create(CreateApprovalRequestLogArgs args)
        {
            return new ApprovalRequestLogValueObject
            {
                ApprovalRequestId = args.ApprovalRequestId,
                PreviousStatus = args.PreviousStatus,
                NewStatus = args.NewStatus,
                CreatorId = args.CreatorId,
                CreatorName = args.CreatorName,
                CreationTime = args.CreationTime,
                ActionDescription = args.ActionDescription
            };
        }

        /// <summary>
        /// CreatorName is not yielded, so two entries that differ only in display name compare
        /// equal.
        /// </summary>
        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return ApprovalRequestId;
            yield return PreviousStatus;
            yield return NewStatus;
            yield return CreatorId;
            yield return CreationTime;
            yield return ActionDescription;
        }
    }
}
