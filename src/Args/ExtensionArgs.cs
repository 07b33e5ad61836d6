/*
 * Input bags for extending an approval request, for approving, cancelling or rejecting the
 * extension, and for one extension audit log entry.
 */
using Melteria.RequestsPortal.Enums;

namespace Melteria.RequestsPortal.Args;

public class ExtendApprovalRequestArgs
{
    /// <summary>
    /// Id names the extension itself, and ApprovalRequestId ties it to the request it extends.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ApprovalRequestId { get; set; }
    public DateTime ExtensionDate { get; set; }
    public string Justification { get; set; }
    public Guid CreatedBy { get; set; }
    public string CreatorName { get; set; }
    public decimal? InsuranceValue { get; set; }
    public decimal? PatientValue { get; set; }
    /// <summary>File id and file name of each extension document.</summary>
    public List<(Guid FileId, string FileName)>? Documents { get; set; }
}

public class ApproveExtensionArgs
{
    /// <summary>
    /// ApproverId is a string here, unlike the Guid in ApproveApprovalRequestArgs.
    /// </summary>
    public string ApproverId { get; set; }
    public string ApproverName { get; set; }
    public string? ApprovalNotes { get; set; }
}

public class CancelExtensionArgs
{
    public string Reason { get; set; }
    public string Comment { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
}

/// <summary>
/// Rejecting takes the cancel fields (reason, comment and user) and adds rejection documents.
/// </summary>
public class RejectExtensionArgs : CancelExtensionArgs
{
    /// <summary>File id and file name of each rejection document.</summary>
    public List<(Guid FileId, string FileName)>? Documents { get; set; }
}

public class CreateExtensionAuditLogArgs
{
    public Guid ExtensionId { get; set; }
    public ExtensionStatusEnum PreviousStatus { get; set; }
    public ExtensionStatusEnum NewStatus { get; set; }
    public string CreatorId { get; set; }
    public string CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
    public string ActionDescription { get; set; }
}
