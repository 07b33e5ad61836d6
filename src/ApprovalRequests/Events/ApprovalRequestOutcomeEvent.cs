/*
 * Holds the outcome of an approval request for whoever receives it. The constructor sets every
 * value once and all properties are get-only, so a receiver cannot alter the event.
 */
using System;
using Melteria.RequestsPortal.Enums;

namespace Melteria.RequestsPortal.ApprovalRequests.Events
{
    /// <summary>
    /// Carries the outcome of an approval request together with its
    /// source module and reference.
    /// </summary>
    public class ApprovalRequestOutcomeEvent
    {
        /// <summary>
        /// Unlike the value objects beside it, this class defines no value equality, so two events
        /// with identical fields are still distinct objects.
        /// </summary>
        public Guid ApprovalRequestId { get; }
        public Guid? TenantId { get; }
        public string SourceModule { get; }
        public Guid? SourceReferenceId { get; }
        public ApprovalStatusEnum NewStatus { get; }
        public Guid? ApproverId { get; }
        public string ApprovalNotes { get; }
        public string Reason { get; }
        public string Comment { get; }

        /// <summary>
        /// Values are stored exactly as passed, with no checks, and the nullable tenant, source
        /// reference and approver ids stay null when absent.
        /// </summary>
        public ApprovalRequestOutcomeEvent(
            Guid approvalRequestId,
            Guid? tenantId,
            string sourceModule,
            Guid? sourceReferenceId,
            ApprovalStatusEnum newStatus,
            Guid? approverId,
            string approvalNotes,
            string reason,
            string comment)
        {
            ApprovalRequestId = approvalRequestId;
            TenantId = tenantId;
            SourceModule = sourceModule;
            SourceReferenceId = sourceReferenceId;
            NewStatus = newStatus;
            ApproverId = approverId;
            ApprovalNotes = approvalNotes;
            Reason = reason;
            Comment = comment;
        }
    }
}
