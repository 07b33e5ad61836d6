/*
 * Models an extension request for an approved request as a small status machine. Create starts
 * every extension at Submitted. Approve, Reject and Suspend need Submitted, Unsuspend needs
 * Suspended, and Cancel accepts any status that IsTerminal does not list. Each of these
 * transitions overwrites the shared decision fields and appends one audit entry through
 * AddAuditLog. Documents, rejection documents and audit entries sit in private lists and are
 * exposed only as read-only wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Root aggregate representing an approval extension request
/// Extensions extend the validity period of an approved request
/// </summary>
public class ApprovalExtensionEntity : FullAuditedEntity<Guid>, IMultiTenant
{
    /// <summary>
    /// Supporting files given at creation or through AddDocument; the Documents property wraps this
    /// list read-only, so outside code changes it only through AddDocument and RemoveDocument.
    /// </summary>
    private readonly List<ExtensionDocumentVO> _documents = new();

    /// <summary>
    /// Filled only by Reject, and kept apart from _documents so rejection evidence never mixes with
    /// the files submitted for the extension.
    /// </summary>
    private readonly List<ExtensionDocumentVO> _rejectionDocuments = new();
    /// <summary>
    /// In the shown code entries are only ever appended, one per Create or state transition, and
    /// never removed.
    /// </summary>
    private readonly List<ExtensionAuditLogVO> _auditLogs = new();

    // Private constructor for EF Core
    private ApprovalExtensionEntity() { }

    // Private constructor for creating new entity
    private ApprovalExtensionEntity(Guid id) : base(id) { }

    /// <summary>
    /// Create does not assign TenantId, so it keeps its default unless something else sets it.
    /// </summary>
    public Guid? TenantId { get; internal set; }
    public Guid ApprovalRequestId { get; internal set; }
    public DateTime ExtensionDate { get; internal set; }
    public string Justification { get; internal set; }
    public Guid CreatedBy { get; internal set; }
    public ExtensionStatusEnum Status { get; internal set; }
    /// <summary>
    /// DecisionDate, DecisionById and DecisionByName are overwritten by every transition, including
    /// Suspend and Unsuspend, so they describe the latest action rather than specifically the
    /// approval.
    /// </summary>
    public DateTime? DecisionDate { get; internal set; }
    public string? DecisionById { get; internal set; }
    public string? DecisionByName { get; internal set; }
    public string? ApprovalNotes { get; internal set; }
    public string? RejectionReason { get; internal set; }
    public string? RejectionComment { get; internal set; }
    public string? CancellationReason { get; internal set; }
    public string? CancellationComment { get; internal set; }
    /// <summary>
    /// InsuranceValue and PatientValue are copied from the creation arguments, and no business
    /// method here changes them.
    /// </summary>
    public decimal? InsuranceValue { get; internal set; }
    public decimal? PatientValue { get; internal set; }

    public string? SuspensionComment { get; internal set; }

    /// <summary>
    /// Written by Suspend and read then cleared by Unsuspend; because Suspend requires Submitted,
    /// the value stored here is Submitted.
    /// </summary>
    public ExtensionStatusEnum? StatusBeforeSuspension { get; internal set; }
    
    // Value Objects collections
    public IReadOnlyCollection<ExtensionDocumentVO> Documents => _documents.AsReadOnly();
    
    // Rejection documents (added when rejected)
    public IReadOnlyCollection<ExtensionDocumentVO> RejectionDocuments => _rejectionDocuments.AsReadOnly();
    
    // Audit Log Value Objects
    public IReadOnlyCollection<ExtensionAuditLogVO> AuditLogs => _auditLogs.AsReadOnly();

    #region Factory Methods

    /// <summary>
    /// Creates a new approval extension request
    /// </summary>
    public static ApprovalExtensionEntity Create(ExtendApprovalRequestArgs args)
    {
        // Arguments are validated before the entity is built, so invalid input throws without
        // producing a half-filled object.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.Justification, nameof(args.Justification));

        // The object initializer can use the internal setters because it runs inside the class;
        // only these fields and the documents are set at creation.
        var extension = new ApprovalExtensionEntity(args.Id)
        {
            ApprovalRequestId = args.ApprovalRequestId,
            ExtensionDate = args.ExtensionDate,
            Justification = args.Justification,
            CreatedBy = args.CreatedBy,
            Status = ExtensionStatusEnum.Submitted,

            InsuranceValue = args.InsuranceValue,
            PatientValue = args.PatientValue,
        };

        // Add documents to child collection
        if (args.Documents != null && args.Documents.Any())
        {
            // Each (fileId, fileName) tuple becomes one document value object; duplicates are not
            // filtered, and a null or empty list simply leaves Documents empty.
            foreach (var (fileId, fileName) in args.Documents)
            {
                extension._documents.Add(ExtensionDocumentVO.Create(fileId, fileName));
            }
        }

        // Add audit log - entry for creation (transitions to Submitted)
        extension.AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = args.Id,
            PreviousStatus = ExtensionStatusEnum.Submitted,
            NewStatus = ExtensionStatusEnum.Submitted,
           
            CreatorId = args.CreatedBy.ToString(),
            CreatorName = args.CreatorName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension submitted for approval until {args.ExtensionDate:yyyy-MM-dd}"
        });

        // The returned entity already holds one audit entry whose previous and new status are both
        // Submitted, because there is no earlier state to record.
        return extension;
    }


    #endregion
    #region Business Methods

    /// <summary>
    /// Approves the extension
    /// </summary>
    public void Approve(ApproveExtensionArgs args)
    {
        // Approver id and name are required because they become DecisionById, DecisionByName and
        // the audit creator; ApprovalNotes stays optional.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.ApproverId, nameof(args.ApproverId));
        Check.NotNullOrWhiteSpace(args.ApproverName, nameof(args.ApproverName));

        // A suspended extension fails this check and has to be unsuspended before it can be
        // approved.
        if (Status != ExtensionStatusEnum.Submitted)
        {
            throw new InvalidOperationException($"Only submitted extensions can be approved");
        }

        // The status is captured before it is overwritten so the audit entry can record the
        // transition; given the guard it is always Submitted here.
        var previousStatus = Status;
        Status = ExtensionStatusEnum.Approved;
        DecisionDate = DateTime.UtcNow;
        DecisionById = args.ApproverId;
        DecisionByName = args.ApproverName;
        ApprovalNotes = args.ApprovalNotes;
        

        AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ExtensionStatusEnum.Approved,
            
            CreatorId = args.ApproverId,
            CreatorName = args.ApproverName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension approved until {ExtensionDate:yyyy-MM-dd}"
        });
    }

    /// <summary>
    /// Rejects the extension
    /// </summary>
    public void Reject(RejectExtensionArgs args)
    {
        // Reason, comment and user fields are all mandatory for a rejection, unlike approval
        // notes.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.Reason, nameof(args.Reason));
        Check.NotNullOrWhiteSpace(args.Comment, nameof(args.Comment));
        Check.NotNullOrWhiteSpace(args.UserId, nameof(args.UserId));
        Check.NotNullOrWhiteSpace(args.UserName, nameof(args.UserName));

        // Because only Submitted passes, a second Reject call throws, so rejection documents are
        // added at most once.
        if (Status != ExtensionStatusEnum.Submitted)
        {
            throw new InvalidOperationException($"Only submitted extensions can be rejected");
        }

        var previousStatus = Status;
        
        Status = ExtensionStatusEnum.Rejected;
        RejectionReason = args.Reason;
        RejectionComment = args.Comment;
        DecisionDate = DateTime.UtcNow;
        DecisionById = args.UserId;
        DecisionByName = args.UserName;
        
        // Add documents to RejectionDocuments child collection
        if (args.Documents != null && args.Documents.Any())
        {
            // Files are appended to the separate rejection list and leave the original Documents
            // untouched.
            foreach (var (fileId, fileName) in args.Documents)
            {
                _rejectionDocuments.Add(ExtensionDocumentVO.Create(fileId, fileName));
            }
        }
        

        AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ExtensionStatusEnum.Rejected,
            
            CreatorId = args.UserId,
            CreatorName = args.UserName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension rejected. Reason: {args.Reason}"
        });
    }

    /// <summary>
    /// Cancels the extension
    /// </summary>
    public void Cancel(CancelExtensionArgs args)
    {
        // Cancellation requires the same four fields as rejection.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.Reason, nameof(args.Reason));
        Check.NotNullOrWhiteSpace(args.Comment, nameof(args.Comment));
        Check.NotNullOrWhiteSpace(args.UserId, nameof(args.UserId));
        Check.NotNullOrWhiteSpace(args.UserName, nameof(args.UserName));

        // Submitted and Suspended both pass this check; cancelling a suspended extension leaves
        // StatusBeforeSuspension and SuspensionComment set.
        if (IsTerminal())
        {
            throw new InvalidOperationException("Cannot cancel a terminal extension");
        }

        // previousStatus may be Submitted or Suspended here, which the audit entry keeps.
        var previousStatus = Status;
        
        Status = ExtensionStatusEnum.Cancelled;
        CancellationReason = args.Reason;
        CancellationComment = args.Comment;
        DecisionDate = DateTime.UtcNow;
        DecisionById = args.UserId;
        DecisionByName = args.UserName;
        
        

        AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ExtensionStatusEnum.Cancelled,
            
            CreatorId = args.UserId,
            CreatorName = args.UserName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension cancelled. Reason: {args.Reason}"
        });
    }

    /// <summary>
    /// Suspends the extension (submitted → suspended)
    /// </summary>
    public void Suspend(string comment, string userId, string userName)
    {
        // Suspend takes plain strings rather than an args object, but validates them the same way.
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        if (Status != ExtensionStatusEnum.Submitted)
        {
            throw new InvalidOperationException("Only submitted extensions can be suspended");
        }

        var previousStatus = Status;
        // Remembering the prior status lets Unsuspend restore it instead of assuming a value.
        StatusBeforeSuspension = Status;

        Status = ExtensionStatusEnum.Suspended;
        SuspensionComment = comment;
        DecisionDate = DateTime.UtcNow;
        DecisionById = userId;
        DecisionByName = userName;

        AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ExtensionStatusEnum.Suspended,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension suspended. Comment: {comment}"
        });
    }

    /// <summary>
    /// Unsuspends the extension (suspended → status before suspension, or submitted)
    /// </summary>
    public void Unsuspend(string comment, string userId, string userName)
    {
        // A comment is required to lift a suspension just as it is to impose one.
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        if (Status != ExtensionStatusEnum.Suspended)
        {
            throw new InvalidOperationException("Only suspended extensions can be unsuspended");
        }

        var previousStatus = Status;
        // Example: an extension suspended from Submitted has StatusBeforeSuspension Submitted and
        // returns to Submitted; if the stored value is null, Submitted is used as the fallback.
        Status = StatusBeforeSuspension ?? ExtensionStatusEnum.Submitted;
        // Clearing both suspension fields means a later suspension starts fresh instead of reusing
        // stale values.
        StatusBeforeSuspension = null;
        SuspensionComment = null;
        DecisionDate = DateTime.UtcNow;
        DecisionById = userId;
        DecisionByName = userName;

        // NewStatus reads Status after restoration, so the entry records the restored value, which
        // also appears by enum name in the description.
        AddAuditLog(new CreateExtensionAuditLogArgs
        {
            ExtensionId = Id,
            PreviousStatus = previousStatus,
            NewStatus = Status,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension unsuspended and restored to {Status}. Comment: {comment}"
        });
    }


    /// <summary>
    /// Checks if the extension is in a terminal state
    /// </summary>
    public bool IsTerminal()
    {
        // Suspended and Submitted are not terminal, which is why Cancel accepts them.
        return Status == ExtensionStatusEnum.Approved ||
               Status == ExtensionStatusEnum.Rejected ||
               Status == ExtensionStatusEnum.Cancelled;
    }

    /// <summary>
    /// Checks if the extension can be acted upon
    /// </summary>
    public bool CanBeActedOn()
    {
        // Returns true for exactly the status that Approve, Reject and Suspend require, so a
        // suspended extension reports false.
        return Status == ExtensionStatusEnum.Submitted;
    }

    /// <summary>
    /// Adds a document to the extension
    /// </summary>
    public void AddDocument(ExtensionDocumentVO document)
    {
        // Adding a document is not tied to any status and writes no audit entry.
        Check.NotNull(document, nameof(document));
        // No duplicate check is made, so adding the same FileId twice keeps both entries.
        _documents.Add(document);
    }

    /// <summary>
    /// Removes a document from the extension
    /// </summary>
    public void RemoveDocument(Guid fileId)
    {
        // Removes only the first document with a matching FileId; an unknown id leaves the list
        // unchanged without an error.
        var document = _documents.FirstOrDefault(d => d.FileId == fileId);
        if (document != null)
        {
            _documents.Remove(document);
        }
    }

    /// <summary>
    /// Adds an audit log entry
    /// </summary>
    private void AddAuditLog(CreateExtensionAuditLogArgs args)
    {
        // Every transition logs through this one private helper, so the audit list cannot be
        // changed from outside the class.
        _auditLogs.Add(ExtensionAuditLogVO.Create(args));
    }

    #endregion
}
