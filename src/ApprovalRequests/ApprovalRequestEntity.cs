/*
 * Models an insurance approval request as a multi-tenant aggregate. It holds patient, insurer and
 * physician details, services, three document lists, extensions and an in-memory audit trail, and
 * its Status moves through a guarded lifecycle. Create builds a request from an argument object.
 * After that, state changes go through methods such as SubmitForApproval, Approve, Reject,
 * Suspend, Unsuspend, Cancel and the MarkAs methods, and each checks the current Status before it
 * writes. Most transitions append an ApprovalRequestLogValueObject, and Approve, Reject and
 * Suspend also queue a local ApprovalRequestOutcomeEvent carrying the source module and reference.
 * Child collections are private lists exposed only as read-only views, and an approved extension
 * feeds its date and amounts back into the approval data.
 */
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.ApprovalRequests.Events;
using Melteria.RequestsPortal.Enums;
using Melteria.Masterdata.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Full-audited aggregate root keyed by Guid; implementing IMultiTenant lets ABP's tenant data
/// filter scope queries by TenantId.
/// </summary>
public class ApprovalRequestEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Tenant this approval request belongs to. Used to scope queries per tenant.
    /// </summary>
    public Guid? TenantId { get; internal set; }

    /// <summary>
    /// Module that owns the row this approval is about, paired with
    /// <see cref="SourceReferenceId"/>. Both are nullable — a request does
    /// not have to be tied to a source row.
    /// </summary>
    public string? SourceModule { get; internal set; }

    /// <summary>
    /// See <see cref="SourceModule"/>. Id of the source row, or null for a
    /// standalone request.
    /// </summary>
    public Guid? SourceReferenceId { get; internal set; }

    /// <summary>
    /// The default! initialisers only satisfy nullable analysis for the EF constructor; Create and
    /// UpdateDetails both assign all three value objects.
    /// </summary>
    public PatientInfoVO PatientInfo { get; internal set; } = default!;
    public InsuranceInfoVO InsuranceInfo { get; internal set; } = default!;
    public ReferringPhysicianVO ReferringPhysician { get; internal set; } = default!;
    public ApprovalVisitTypeEnum VisitType { get; internal set; }
    /// <summary>
    /// Every transition method reads Status as its guard before writing it; UpdateStatus is the
    /// only method that sets it without checking the current value.
    /// </summary>
    public ApprovalStatusEnum Status { get; internal set; }
    public Priority Priority { get; internal set; }
    public DateTime RequestDate { get; internal set; }
    /// <summary>
    /// Set by Create, UpdateSubmissionDate and SubmitForApproval; RequiresFollowUp measures the
    /// request's age from this value.
    /// </summary>
    public DateTime? SubmissionDate { get; internal set; }
    public Guid? SubmitterId { get; internal set; }
    /// <summary>
    /// Overwritten by every status-changing method except SubmitForApproval, including
    /// MarkAsAdmitted, Suspend and Unsuspend, so it holds the time of the latest transition.
    /// </summary>
    public DateTime? DecisionDate { get; internal set; }
    /// <summary>
    /// Written only by SetExpirationDate and cleared by Reject, Cancel and UpdateStatus to
    /// Rejected; IsExpired and CanBeExtended read this value, not ApprovalExpiryDate.
    /// </summary>
    public DateTime? ExpirationDate { get; internal set; }
    public string? Notes { get; internal set; }
    public string? RejectionReason { get; internal set; }
    public string? RejectionComment { get; internal set; }
    public string? CancellationReason { get; internal set; }
    public string? CancellationComment { get; internal set; }
    public string? SuspensionComment { get; internal set; }
    /// <summary>
    /// Written only by Suspend, which accepts only Submitted, so while suspended it normally holds
    /// Submitted; Unsuspend restores from it and resets it to null.
    /// </summary>
    public ApprovalStatusEnum? StatusBeforeSuspension { get; internal set; }
    public Guid? ApproverId { get; internal set; }
    public DateTime? ApprovalTime { get; internal set; }
    /// <summary>
    /// Set by Approve or SetApprovalData and replaced outright by UpdateExpiryFromExtension when an
    /// approved extension is applied.
    /// </summary>
    public DateTime? ApprovalExpiryDate { get; internal set; }
    /// <summary>
    /// Set on approval; approved extensions add to these amounts through UpdateExpiryFromExtension
    /// rather than replacing them.
    /// </summary>
    public decimal? InsuranceValue { get; internal set; }
    public decimal? PatientValue { get; internal set; }
    public string? ApprovalNotes { get; internal set; }
    /// <summary>
    /// Backing lists for the read-only properties below; outside code can only change them through
    /// this class's add, set, remove and clear methods.
    /// </summary>
    private readonly List<SupportingDocumentVO> _supportingDocuments = new();
    private readonly List<ApprovalDocumentVO> _approvalDocuments = new();
    private readonly List<RejectionDocumentVO> _rejectionDocuments = new();
    private readonly List<ApprovalExtensionEntity> _extensions = new();
    private readonly List<ServiceInfoVO> _services = new();
    private readonly List<ApprovalRequestLogValueObject> _auditLogs = new();

    /// <summary>
    /// AsReadOnly wraps the live list, so a view obtained earlier reflects later adds and clears
    /// instead of being a snapshot.
    /// </summary>
    public IReadOnlyCollection<SupportingDocumentVO> SupportingDocuments => _supportingDocuments.AsReadOnly();
    public IReadOnlyCollection<ApprovalDocumentVO> ApprovalDocuments => _approvalDocuments.AsReadOnly();
    public IReadOnlyCollection<RejectionDocumentVO> RejectionDocuments => _rejectionDocuments.AsReadOnly();
    public IReadOnlyCollection<ApprovalExtensionEntity> Extensions => _extensions.AsReadOnly();
    public IReadOnlyCollection<ServiceInfoVO> Services => _services.AsReadOnly();
    public IReadOnlyCollection<ApprovalRequestLogValueObject> AuditLogs => _auditLogs.AsReadOnly();

    private ApprovalRequestEntity()
    {
        // Private constructor for EF Core
    }

    /// <summary>
    /// Called only by Create, which passes args.Id, so the entity key matches the ApprovalRequestId
    /// written into the creation log entry.
    /// </summary>
    private ApprovalRequestEntity(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Factory method to create a new approval request from <see cref="CreateApprovalRequestArgs"/>.
    /// Source-module properties are optional; they remain null for standalone requests.
    /// </summary>
    public static ApprovalRequestEntity Create(CreateApprovalRequestArgs args)
    {
        // All checks run before any object is built, so a missing name or id throws from ABP's
        // Check and no entity is created.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.PatientName, nameof(args.PatientName));
        Check.NotNullOrWhiteSpace(args.PatientId, nameof(args.PatientId));
        Check.NotNull(args.InsuranceProviderId, nameof(args.InsuranceProviderId));
        Check.NotNullOrWhiteSpace(args.InsuranceProviderName, nameof(args.InsuranceProviderName));
        Check.NotNull(args.ReferringPhysicianId, nameof(args.ReferringPhysicianId));
        Check.NotNullOrWhiteSpace(args.ReferringPhysicianName, nameof(args.ReferringPhysicianName));

        // Status is taken straight from args, so a request can be created in any state; only the
        // later methods enforce the lifecycle. TenantId is not assigned here, and a null Notes
        // becomes an empty string.
        var approvalRequest = new ApprovalRequestEntity(args.Id)
        {
            SourceModule = args.SourceModule,
            SourceReferenceId = args.SourceReferenceId,
            PatientInfo = PatientInfoVO.Create(args.PatientName, args.PatientId, args.PatientMobileNumber),
            InsuranceInfo = InsuranceInfoVO.Create(args.InsuranceProviderId, args.InsuranceProviderName, args.PolicyNumber),
            ReferringPhysician = ReferringPhysicianVO.Create(args.ReferringPhysicianId, args.ReferringPhysicianName),
            VisitType = args.VisitType,
            Status = args.Status,
            Priority = args.Priority,
            RequestDate = args.RequestDate,
            SubmissionDate = args.SubmissionDate,
            DecisionDate = args.DecisionDate,
            Notes = args.Notes ?? string.Empty
        };

        // Null and empty lists both skip the loop, and supporting documents are not deduplicated,
        // so the same file id given twice is stored twice.
        if (args.SupportingDocuments?.Any() == true)
        {
            foreach (var (fileId, fileName) in args.SupportingDocuments)
            {
                var supportingDocument = SupportingDocumentVO.Create(fileId, fileName);
                approvalRequest.AddSupportingDocument(supportingDocument);
            }
        }

        // Services pass through AddService, which skips an id already present: given (S1, "A")
        // then (S1, "B"), only (S1, "A") is kept.
        if (args.Services?.Any() == true)
        {
            foreach (var (serviceId, serviceName) in args.Services)
            {
                var serviceInfo = ServiceInfoVO.Create(serviceId, serviceName);
                approvalRequest.AddService(serviceInfo);
            }
        }

        // Add audit log for creation only if creator info is provided
        if (!string.IsNullOrWhiteSpace(args.CreatorId) && !string.IsNullOrWhiteSpace(args.CreatorName))
        {
            // The creation entry always records Pending as the previous status and RequestDate as
            // its time, even when args.Status is another value.
            var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
            {
                ApprovalRequestId = args.Id,
                PreviousStatus = ApprovalStatusEnum.Pending,
                NewStatus = args.Status,
                CreatorId = args.CreatorId,
                CreatorName = args.CreatorName,
                CreationTime = args.RequestDate,
                ActionDescription = "Approval request created"
            });

            approvalRequest.AddAuditLog(auditLog);
        }

        return approvalRequest;
    }

    /// <summary>
    /// Updates the status and clears expiration for rejected requests
    /// </summary>
    public void UpdateStatus(ApprovalStatusEnum status, string userId, string userName, DateTime? decisionDate = null)
    {
        // No guard on the current status: any target, including the current one, is accepted.
        // Unlike Reject and Cancel, this path neither cancels pending extensions nor queues an
        // outcome event.
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        var previousStatus = Status;
        // One timestamp is shared by DecisionDate and the log entry, defaulting to the current UTC
        // time when the caller passes none.
        var effectiveDecisionDate = decisionDate ?? DateTime.UtcNow;

        Status = status;
        DecisionDate = effectiveDecisionDate;

        // Clear expiration date for rejected requests
        if (status == ApprovalStatusEnum.Rejected)
        {
            ExpirationDate = null;
        }

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = status,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = effectiveDecisionDate,
            ActionDescription = GetStatusChangeDescription(previousStatus, status)
        });

        // The log text comes from GetStatusChangeDescription, so for example a move from Suspended
        // to Pending reads "Request reset to pending".
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Updates the submission date
    /// </summary>
    public void UpdateSubmissionDate(DateTime submissionDate)
    {
        Check.NotNull(submissionDate, nameof(submissionDate));
        SubmissionDate = submissionDate;
    }

    /// <summary>
    /// Submits the approval request for approval
    /// </summary>
    public void SubmitForApproval(Guid? submitterId, string submitterName, DateTime submissionTime)
    {
        // submitterId is nullable, so this check rejects a missing submitter before its ToString
        // value is written as the log's CreatorId.
        Check.NotNull(submitterId, nameof(submitterId));
        Check.NotNullOrWhiteSpace(submitterName, nameof(submitterName));

        if (Status != ApprovalStatusEnum.Pending)
        {
            throw new InvalidOperationException("Only pending requests can be submitted for approval");
        }

        var previousStatus = Status;
        // SubmissionDate takes the caller's submissionTime and replaces any date set at creation;
        // DecisionDate is left unchanged by submission.
        Status = ApprovalStatusEnum.Submitted;
        SubmitterId = submitterId;
        SubmissionDate = submissionTime;

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Submitted,
            CreatorId = submitterId.ToString(),
            CreatorName = submitterName,
            CreationTime = submissionTime,
            ActionDescription = GetStatusChangeDescription(previousStatus, ApprovalStatusEnum.Submitted)
        });

        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Sets approval data for the approval request explicitly
    /// </summary>
    public void SetApprovalData(Guid approverId, DateTime approvalTime, DateTime? expiryDate = null,
        decimal? insuranceValue = null, decimal? patientValue = null, string? notes = null)
    {
        Check.NotNull(approverId, nameof(approverId));

        // Only allow approval if request is in Submitted status
        if (Status != ApprovalStatusEnum.Submitted)
        {
            throw new InvalidOperationException("Only submitted requests can be approved");
        }

        // Uses the same Submitted-only guard as Approve, but none of Approve's expiry or amount
        // validation runs, no audit entry is written and no outcome event is queued.
        Status = ApprovalStatusEnum.Approved;
        ApproverId = approverId;
        ApprovalTime = approvalTime;
        ApprovalExpiryDate = expiryDate;
        InsuranceValue = insuranceValue;
        PatientValue = patientValue;
        ApprovalNotes = notes;
        // DecisionDate mirrors approvalTime, so after this call the two values are equal.
        DecisionDate = approvalTime;
    }

    /// <summary>
    /// Approves the approval request with human approval details
    /// </summary>
    public void Approve(ApproveApprovalRequestArgs args)
    {
        Check.NotNull(args, nameof(args));
        Check.NotNull(args.ApproverId, nameof(args.ApproverId));
        Check.NotNullOrWhiteSpace(args.ApproverName, nameof(args.ApproverName));

        // Only allow approval if request is in Submitted status
        if (Status != ApprovalStatusEnum.Submitted)
        {
            throw new InvalidOperationException("Only submitted requests can be approved");
        }

        // Validate expiry date is in the future (if provided)
        if (args.ApprovalExpiryDate.HasValue && args.ApprovalExpiryDate.Value <= DateTime.UtcNow)
        {
            // The comparison uses <= against DateTime.UtcNow, so an expiry equal to the current
            // instant is refused along with any past one.
            throw new InvalidOperationException("Approval expiry date must be in the future");
        }

        // Validate insurance value is not negative (if provided)
        if (args.InsuranceValue.HasValue && args.InsuranceValue.Value < 0)
        {
            // Zero is allowed: an InsuranceValue of 0 passes, while -0.01 throws; a null value
            // skips the check.
            throw new InvalidOperationException("Insurance value must be zero or greater");
        }

        // Validate patient value is not negative (if provided)
        if (args.PatientValue.HasValue && args.PatientValue.Value < 0)
        {
            throw new InvalidOperationException("Patient value must be zero or greater");
        }

        // All validation finishes before any field is written, so an invalid argument leaves the
        // request unchanged.
        var previousStatus = Status;
        Status = ApprovalStatusEnum.Approved;
        ApproverId = args.ApproverId;
        ApprovalTime = args.ApprovalTime;
        ApprovalExpiryDate = args.ApprovalExpiryDate;
        InsuranceValue = args.InsuranceValue;
        PatientValue = args.PatientValue;
        ApprovalNotes = args.ApprovalNotes;
        // DecisionDate takes the caller's ApprovalTime rather than the current time, matching the
        // log entry's CreationTime.
        DecisionDate = args.ApprovalTime;

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Approved,
            CreatorId = args.ApproverId.ToString(),
            CreatorName = args.ApproverName,
            CreationTime = args.ApprovalTime,
            ActionDescription = GetStatusChangeDescription(previousStatus, ApprovalStatusEnum.Approved)
        });

        AddAuditLog(auditLog);

        // AddLocalEvent queues the event on the aggregate for ABP to publish when the entity is
        // saved. Approval passes ApprovalNotes and leaves the two rejection slots null.
        AddLocalEvent(new ApprovalRequestOutcomeEvent(
            Id, TenantId, SourceModule, SourceReferenceId,
            ApprovalStatusEnum.Approved, ApproverId, ApprovalNotes, null, null));
    }

    /// <summary>
    /// Replaces approval documents with the provided list
    /// </summary>
    public void SetApprovalDocuments(ICollection<ApprovalDocumentVO>? documents)
    {
        // Clearing first means a null or empty argument removes every approval document. A null
        // entry throws from AddApprovalDocument after the list has already been cleared and partly
        // refilled.
        _approvalDocuments.Clear();
        if (documents?.Any() == true)
        {
            foreach (var document in documents)
            {
                AddApprovalDocument(document);
            }
        }
    }

    public void AddApprovalDocument(ApprovalDocumentVO document)
    {
        Check.NotNull(document, nameof(document));
        _approvalDocuments.Add(document);
    }

    public void ClearApprovalDocuments()
    {
        _approvalDocuments.Clear();
    }

    public void RemoveApprovalDocument(Guid fileId)
    {
        Check.NotNull(fileId, nameof(fileId));
        // Only the first document with the given file id is removed, and an unknown id is ignored
        // without error.
        var existing = _approvalDocuments.FirstOrDefault(d => d.FileId == fileId);
        if (existing != null)
        {
            _approvalDocuments.Remove(existing);
        }
    }

    /// <summary>
    /// Replaces rejection documents with the provided list
    /// </summary>
    public void SetRejectionDocuments(ICollection<RejectionDocumentVO>? documents)
    {
        // Same replace semantics as SetApprovalDocuments: null or empty clears the list, and
        // entries go through AddRejectionDocument's null check.
        _rejectionDocuments.Clear();
        if (documents?.Any() == true)
        {
            foreach (var document in documents)
            {
                AddRejectionDocument(document);
            }
        }
    }

    public void AddRejectionDocument(RejectionDocumentVO document)
    {
        Check.NotNull(document, nameof(document));
        _rejectionDocuments.Add(document);
    }

    public void ClearRejectionDocuments()
    {
        _rejectionDocuments.Clear();
    }

    public void RemoveRejectionDocument(Guid fileId)
    {
        Check.NotNull(fileId, nameof(fileId));
        // Removes only the first match; an unknown file id is ignored.
        var existing = _rejectionDocuments.FirstOrDefault(d => d.FileId == fileId);
        if (existing != null)
        {
            _rejectionDocuments.Remove(existing);
        }
    }

    public void RemoveExtensionDocument(Guid extensionId, Guid fileId)
    {
        Check.NotNull(fileId, nameof(fileId));

        // Unlike the document removals, an unknown extension id throws instead of being ignored;
        // removing the file is left to the extension itself.
        var extension = _extensions.FirstOrDefault(e => e.Id == extensionId);
        if (extension == null)
        {
            throw new InvalidOperationException($"Extension not found: {extensionId}");
        }

        extension.RemoveDocument(fileId);
    }

    /// <summary>
    /// No duplicate check: the same file id can be added more than once, and
    /// RemoveSupportingDocument then removes one copy per call.
    /// </summary>
    public void AddSupportingDocument(SupportingDocumentVO document)
    {
        Check.NotNull(document, nameof(document));
        _supportingDocuments.Add(document);
    }

    public void RemoveSupportingDocument(Guid fileId)
    {
        Check.NotNull(fileId, nameof(fileId));

        // Only the first document with the id is removed; a missing id is ignored.
        var existingDocument = _supportingDocuments.FirstOrDefault(d => d.FileId == fileId);
        if (existingDocument != null)
        {
            _supportingDocuments.Remove(existingDocument);
        }
    }

    public void ClearSupportingDocuments()
    {
        _supportingDocuments.Clear();
    }

    public void SetSupportingDocuments(ICollection<SupportingDocumentVO>? documents)
    {
        // Replaces the whole list; null or empty input leaves it empty.
        _supportingDocuments.Clear();
        if (documents?.Any() == true)
        {
            foreach (var document in documents)
            {
                AddSupportingDocument(document);
            }
        }
    }

    /// <summary>
    /// Gets the latest extension (most recently created)
    /// </summary>
    public ApprovalExtensionEntity? GetLatestExtension()
    {
        // Newest CreationTime first; returns null when there are no extensions. OrderByDescending
        // is stable, so among equal times the one added earliest is returned.
        return _extensions.OrderByDescending(e => e.CreationTime).FirstOrDefault();
    }
    public void AddService(ServiceInfoVO service)
    {
        Check.NotNull(service, nameof(service));

        // Check if service already exists
        if (_services.Any(s => s.ServiceId == service.ServiceId))
        {
            // A repeated ServiceId is skipped silently, so the first name seen for an id wins.
            // Create, SetServices and UpdateDetails all rely on this to drop duplicates.
            return;
        }

        _services.Add(service);
    }
    public void SetServices(ICollection<ServiceInfoVO>? services)
    {
        // Clears first, so null or empty input removes all services; duplicate ids in the input
        // keep only their first entry.
        _services.Clear();
        if (services?.Any() == true)
        {
            foreach (var service in services)
            {
                AddService(service);
            }
        }
    }
    public void ClearServices()
    {
        _services.Clear();
    }

    /// <summary>
    /// Adds a new extension to the approval request
    /// </summary>
    public void AddExtension(ApprovalExtensionEntity extension, string creatorName)
    {
        Check.NotNull(extension, nameof(extension));
        Check.NotNullOrWhiteSpace(creatorName, nameof(creatorName));

        // Only allow extensions for approved, admitted, or observation requests
        if (Status != ApprovalStatusEnum.Approved &&
            Status != ApprovalStatusEnum.Admitted &&
            Status != ApprovalStatusEnum.Observation)
        {
            // Only Approved, Admitted or Observation pass. Unlike CanBeExtended, this check does
            // not look at ExpirationDate.
            throw new InvalidOperationException("Only approved, admitted, or observation requests can be extended");
        }

        // Check for pending extensions
        if (HasPendingExtension())
        {
            // At most one extension may be Pending or Submitted at a time; HasPendingExtension
            // tests exactly those two states.
            throw new InvalidOperationException("Cannot create a new extension while another is pending approval");
        }

        // The extension is stored before the log entry is built, and its own status is not
        // inspected here.
        _extensions.Add(extension);

        // Add audit log for extension creation
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = Status,
            NewStatus = Status, // Status doesn't change for extension creation
            CreatorId = extension.CreatedBy.ToString(),
            CreatorName = creatorName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Extension submitted for approval until {extension.ExtensionDate:yyyy-MM-dd}"
        });

        // The entry keeps the request's Status as both previous and new, and the extension date
        // appears in the description as year-month-day.
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Checks if there is a pending extension
    /// </summary>
    public bool HasPendingExtension()
    {
        // Extensions in any other state, whether approved, cancelled or otherwise, do not block a
        // new one.
        return _extensions.Any(e => e.Status == ExtensionStatusEnum.Pending || e.Status == ExtensionStatusEnum.Submitted);
    }


    /// <summary>
    /// Updates the approval expiry date based on extension approval
    /// </summary>
    public void UpdateExpiryFromExtension(ApprovalExtensionEntity extension)
    {
        // Only the extension's status, date and amounts are read; it does not have to be one held
        // in Extensions.
        if (extension.Status != ExtensionStatusEnum.Approved)
            throw new InvalidOperationException("Only approved extensions can update expiry date");

        // The expiry is replaced with the extension date, not lengthened from the old value.
        ApprovalExpiryDate = extension.ExtensionDate;

        // Amounts accumulate. With InsuranceValue 1000 and an extension value of 250, the result
        // is 1250. With InsuranceValue null it becomes 250, because GetValueOrDefault treats null
        // as 0. A null extension amount leaves the current value, even null, untouched.
        if (extension.InsuranceValue.HasValue)
            InsuranceValue = InsuranceValue.GetValueOrDefault() + extension.InsuranceValue.Value;

        if (extension.PatientValue.HasValue)
            PatientValue = PatientValue.GetValueOrDefault() + extension.PatientValue.Value;
    }

    /// <summary>
    /// Auto-cancels all pending extensions when parent status changes
    /// </summary>
    public void AutoCancelPendingExtensions(string userId, string userName)
    {
        // ToList fixes the set before the loop, so cancelling an extension cannot change which
        // items are being enumerated.
        var pendingExtensions = _extensions.Where(e => !e.IsTerminal()).ToList();

        foreach (var extension in pendingExtensions)
        {
            // Each cancellation carries fixed reason and comment texts together with the acting
            // user passed in.
            extension.Cancel(new CancelExtensionArgs
            {
                Reason = "Parent status changed",
                Comment = "Auto-cancelled due to parent status change",
                UserId = userId,
                UserName = userName
            });
        }
    }

    /// <summary>
    /// Sets the rejection reason for the approval request
    /// </summary>
    public void SetRejectionReason(string reason)
    {
        // Only stores the reason; Status, the audit log and events are unaffected.
        Check.NotNullOrWhiteSpace(reason, nameof(reason));
        RejectionReason = reason;
    }

    /// <summary>
    /// Marks the approval request as OBR (Observation) - transitions from Approved to Observation
    /// </summary>
    public void MarkAsOBR(string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        if (Status != ApprovalStatusEnum.Approved)
        {
            throw new InvalidOperationException("Only approved requests can be marked as Observation");
        }

        var previousStatus = Status;
        Status = ApprovalStatusEnum.Observation;
        // DecisionDate and the log time come from two separate UtcNow reads, so they can differ
        // slightly; the same holds in the other MarkAs methods and in Reject, Cancel, Suspend and
        // Unsuspend.
        DecisionDate = DateTime.UtcNow;

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Observation,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = GetStatusChangeDescription(previousStatus, ApprovalStatusEnum.Observation)
        });
        // For Approved to Observation, GetStatusChangeDescription yields "Request marked as
        // Observation (OBR)".
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Marks the approval request as Admitted - transitions from Approved to Admitted
    /// </summary>
    public void MarkAsAdmitted(string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        // Only Approved qualifies, so a request under Observation cannot be moved to Admitted
        // through this method.
        if (Status != ApprovalStatusEnum.Approved)
        {
            throw new InvalidOperationException("Only approved requests can be marked as Admitted");
        }

        var previousStatus = Status;
        Status = ApprovalStatusEnum.Admitted;
        DecisionDate = DateTime.UtcNow;

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Admitted,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = GetStatusChangeDescription(previousStatus, ApprovalStatusEnum.Admitted)
        });
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Marks the approval request as Discharged - transitions from Admitted or Observation to Discharged
    /// </summary>
    public void MarkAsDischarged(string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        // Admitted and Observation both qualify. From Admitted the log reads "Patient discharged",
        // but from Observation no specific arm matches and the text falls back to "Status changed
        // from Observation to Discharged".
        if (Status != ApprovalStatusEnum.Admitted && Status != ApprovalStatusEnum.Observation)
        {
            throw new InvalidOperationException("Only admitted or observation requests can be discharged");
        }

        var previousStatus = Status;
        Status = ApprovalStatusEnum.Discharged;
        DecisionDate = DateTime.UtcNow;

        // Add audit log for status change
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Discharged,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = GetStatusChangeDescription(previousStatus, ApprovalStatusEnum.Discharged)
        });
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Rejects the approval request with reason and comment
    /// </summary>
    public void Reject(string reason, string comment, string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(reason, nameof(reason));
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        // Only Submitted can be rejected here; rejecting from other states is possible only
        // through UpdateStatus.
        if (Status != ApprovalStatusEnum.Submitted)
        {
            throw new InvalidOperationException("Only submitted requests can be rejected");
        }

        var previousStatus = Status;
        Status = ApprovalStatusEnum.Rejected;
        RejectionReason = reason;
        RejectionComment = comment;
        DecisionDate = DateTime.UtcNow;
        // The expiration is cleared and pending extensions are cancelled before the rejection
        // entry is appended to the log.
        ExpirationDate = null;
        AutoCancelPendingExtensions(userId, userName);
        // Add audit log for rejection
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Rejected,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Request rejected. Reason: {reason}"
        });
        AddAuditLog(auditLog);

        // The event carries whatever ApproverId currently holds, plus the reason and comment; the
        // notes slot is null.
        AddLocalEvent(new ApprovalRequestOutcomeEvent(
            Id, TenantId, SourceModule, SourceReferenceId,
            ApprovalStatusEnum.Rejected, ApproverId, null, reason, comment));
    }

    /// <summary>
    /// Cancels the approval request with reason and comment
    /// </summary>
    public void Cancel(string reason, string comment, string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(reason, nameof(reason));
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        // Every status except Cancelled may be cancelled, including Rejected and Discharged.
        if (Status == ApprovalStatusEnum.Cancelled)
        {
            throw new InvalidOperationException("Cannot cancel an already cancelled request");
        }

        var previousStatus = Status;
        Status = ApprovalStatusEnum.Cancelled;
        CancellationReason = reason;
        CancellationComment = comment;
        DecisionDate = DateTime.UtcNow;
        ExpirationDate = null;
        // Pending extensions are cancelled as in Reject, but unlike Reject no outcome event is
        // queued.
        AutoCancelPendingExtensions(userId, userName);
        // Add audit log for cancellation
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Cancelled,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Request cancelled. Reason: {reason}"
        });
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Suspends the approval request with comment and automatically creates audit log
    /// </summary>
    public void Suspend(string comment, string userId, string userName)
    {
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        // Only Submitted can be suspended, which is what keeps StatusBeforeSuspension at Submitted
        // in normal use.
        if (Status != ApprovalStatusEnum.Submitted)
        {
            throw new InvalidOperationException("Only submitted requests can be suspended");
        }

        var previousStatus = Status;
        // Recorded so that Unsuspend can return the request to the state it left.
        StatusBeforeSuspension = previousStatus;
        Status = ApprovalStatusEnum.Suspended;
        SuspensionComment = comment;
        DecisionDate = DateTime.UtcNow;

        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = ApprovalStatusEnum.Suspended,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Request suspended. Comment: {comment}"
        });
        AddAuditLog(auditLog);

        // The suspension comment goes in the last argument position with two nulls before it, the
        // same position Reject uses for its comment.
        AddLocalEvent(new ApprovalRequestOutcomeEvent(
            Id, TenantId, SourceModule, SourceReferenceId,
            ApprovalStatusEnum.Suspended, ApproverId, null, null, comment));
    }

    /// <summary>
    /// Unsuspends the approval request restoring it to its previous status with comment and automatically creates audit log
    /// </summary>
    public void Unsuspend(string comment, string userId, string userName, ICollection<SupportingDocumentVO>? newDocuments = null)
    {
        Check.NotNullOrWhiteSpace(comment, nameof(comment));
        Check.NotNullOrWhiteSpace(userId, nameof(userId));
        Check.NotNullOrWhiteSpace(userName, nameof(userName));

        if (Status != ApprovalStatusEnum.Suspended)
        {
            throw new InvalidOperationException("Only suspended requests can be unsuspended");
        }

        var previousStatus = Status;
        // Falls back to Pending when no earlier status was recorded; otherwise the stored status,
        // normally Submitted, is restored.
        var restoredStatus = StatusBeforeSuspension ?? ApprovalStatusEnum.Pending;
        Status = restoredStatus;
        StatusBeforeSuspension = null;
        SuspensionComment = null;
        DecisionDate = DateTime.UtcNow;

        // New documents are added directly to the list alongside the existing ones rather than
        // replacing them, and are not passed through AddSupportingDocument.
        if (newDocuments?.Any() == true)
        {
            foreach (var doc in newDocuments)
            {
                _supportingDocuments.Add(doc);
            }
        }

        // The description is built here rather than by GetStatusChangeDescription, and it includes
        // both the restored status and the comment.
        var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
        {
            ApprovalRequestId = Id,
            PreviousStatus = previousStatus,
            NewStatus = restoredStatus,
            CreatorId = userId,
            CreatorName = userName,
            CreationTime = DateTime.UtcNow,
            ActionDescription = $"Request unsuspended and restored to {restoredStatus}. Comment: {comment}"
        });
        AddAuditLog(auditLog);
    }

    /// <summary>
    /// Updates the expiration date
    /// </summary>
    public void SetExpirationDate(DateTime expirationDate)
    {
        // No check against the current time or status: a past date makes IsExpired true at once.
        ExpirationDate = expirationDate;
    }

    /// <summary>
    /// Updates the notes
    /// </summary>
    public void UpdateNotes(string? notes)
    {
        // A null value is stored as an empty string, matching Create and UpdateDetails.
        Notes = notes ?? string.Empty;
    }

    /// <summary>
    /// Updates approval request details including patient, insurance, referring physician, services, and notes
    /// </summary>
    public void UpdateDetails(UpdateApprovalRequestDetailsArgs args)
    {
        // Uses the same required-field checks as Create, and every check runs before any field
        // changes.
        Check.NotNull(args, nameof(args));
        Check.NotNullOrWhiteSpace(args.PatientName, nameof(args.PatientName));
        Check.NotNullOrWhiteSpace(args.PatientId, nameof(args.PatientId));
        Check.NotNull(args.InsuranceProviderId, nameof(args.InsuranceProviderId));
        Check.NotNullOrWhiteSpace(args.InsuranceProviderName, nameof(args.InsuranceProviderName));
        Check.NotNull(args.ReferringPhysicianId, nameof(args.ReferringPhysicianId));
        Check.NotNullOrWhiteSpace(args.ReferringPhysicianName, nameof(args.ReferringPhysicianName));

        PatientInfo = PatientInfoVO.Create(args.PatientName, args.PatientId, args.PatientMobileNumber);
        InsuranceInfo = InsuranceInfoVO.Create(args.InsuranceProviderId, args.InsuranceProviderName, args.PolicyNumber);
        ReferringPhysician = ReferringPhysicianVO.Create(args.ReferringPhysicianId, args.ReferringPhysicianName);
        // Status, source fields, dates other than RequestDate, documents and extensions are left
        // alone; only detail fields and services change.
        VisitType = args.VisitType;
        Priority = args.Priority;
        RequestDate = args.RequestDate;
        Notes = args.Notes ?? string.Empty;

        // Services are fully replaced. Null or empty input leaves none, and duplicate ids keep
        // their first entry.
        _services.Clear();
        if (args.Services?.Any() == true)
        {
            foreach (var (serviceId, serviceName) in args.Services)
            {
                var serviceInfo = ServiceInfoVO.Create(serviceId, serviceName);
                AddService(serviceInfo);
            }
        }

        // Add audit log for the update only if modifier info is provided
        if (!string.IsNullOrWhiteSpace(args.ModifierId) && !string.IsNullOrWhiteSpace(args.ModifierName))
        {
            // A detail edit keeps the current Status as both previous and new, so the entry marks
            // an edit rather than a transition.
            var auditLog = ApprovalRequestLogValueObject.Create(new CreateApprovalRequestLogArgs
            {
                ApprovalRequestId = Id,
                PreviousStatus = Status,
                NewStatus = Status,
                CreatorId = args.ModifierId,
                CreatorName = args.ModifierName,
                CreationTime = DateTime.UtcNow,
                ActionDescription = "Approval request details updated"
            });
            AddAuditLog(auditLog);
        }
    }

    /// <summary>
    /// Checks if the approval request is expired
    /// </summary>
    public bool IsExpired()
    {
        // Strictly earlier than now counts as expired. A null ExpirationDate never does, so
        // rejected and cancelled requests, which clear it, are never expired.
        return ExpirationDate.HasValue && ExpirationDate.Value < DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if the approval request needs follow-up
    /// </summary>
    public bool RequiresFollowUp()
    {
        // Only Pending or Submitted requests that already have a SubmissionDate can need
        // follow-up. Decided or later requests never do.
        if (!SubmissionDate.HasValue || (Status != ApprovalStatusEnum.Pending && Status != ApprovalStatusEnum.Submitted))
        {
            return false;
        }

        // TimeSpan.Days counts whole days only. Seven days and 23 hours gives 7, which does not
        // exceed 7, while eight days gives 8 and returns true; SubmissionDate is compared against
        // UTC now.
        var daysSinceSubmission = (DateTime.UtcNow - SubmissionDate.Value).Days;
        return daysSinceSubmission > 7; // Follow up after 7 days
    }

    /// <summary>
    /// Checks if the approval request can be extended
    /// </summary>
    public bool CanBeExtended()
    {
        // Same status set as AddExtension, plus the rule that ExpirationDate must not have passed.
        return (Status == ApprovalStatusEnum.Approved || Status == ApprovalStatusEnum.Admitted || Status == ApprovalStatusEnum.Observation) && !IsExpired();
    }

    /// <summary>
    /// Gets the total number of extensions
    /// </summary>
    public int GetTotalExtensions()
    {
        // Counts extensions in every state, including cancelled ones.
        return _extensions.Count;
    }

    /// <summary>
    /// Adds an audit log entry to the approval request
    /// </summary>
    public void AddAuditLog(ApprovalRequestLogValueObject log)
    {
        Check.NotNull(log, nameof(log));
        // Entries are kept in insertion order with no duplicate check; transition methods call
        // this after changing state.
        _auditLogs.Add(log);
    }

    /// <summary>
    /// Gets all audit logs for a specific approval request
    /// </summary>
    public IReadOnlyCollection<ApprovalRequestLogValueObject> GetAuditLogsByApprovalRequestId(Guid approvalRequestId)
    {
        // Every entry written by this class uses this entity's Id, so passing Id returns the whole
        // trail sorted by CreationTime; OrderBy is stable, so equal times keep insertion order.
        return _auditLogs
            .Where(log => log.ApprovalRequestId == approvalRequestId)
            .OrderBy(log => log.CreationTime)
            .ToList()
            .AsReadOnly();
    }

    private static string GetStatusChangeDescription(ApprovalStatusEnum previousStatus, ApprovalStatusEnum newStatus)
    {
        // Arms are tried top to bottom and the first match wins. Suspended to Pending hits the
        // reset arm before the unsuspend arm, and Observation to Discharged falls through to the
        // generic "Status changed from X to Y" text.
        return (previousStatus, newStatus) switch
        {
            (ApprovalStatusEnum.Pending, ApprovalStatusEnum.Submitted) => "Request submitted for approval",
            (ApprovalStatusEnum.Submitted, ApprovalStatusEnum.Approved) => "Request approved",
            (ApprovalStatusEnum.Submitted, ApprovalStatusEnum.Rejected) => "Request rejected",
            (ApprovalStatusEnum.Approved, ApprovalStatusEnum.Rejected) => "Approval revoked",
            (ApprovalStatusEnum.Pending, ApprovalStatusEnum.Rejected) => "Request rejected without submission",
            (_, ApprovalStatusEnum.Pending) => "Request reset to pending",
            (ApprovalStatusEnum.Approved, ApprovalStatusEnum.Observation) => "Request marked as Observation (OBR)",
            (ApprovalStatusEnum.Approved, ApprovalStatusEnum.Admitted) => "Patient admitted",
            (ApprovalStatusEnum.Admitted, ApprovalStatusEnum.Discharged) => "Patient discharged",
            (ApprovalStatusEnum.Approved, ApprovalStatusEnum.Discharged) => "Patient discharged",
            (_, ApprovalStatusEnum.Cancelled) => "Request cancelled",
            (_, ApprovalStatusEnum.Suspended) => "Request suspended",
            (ApprovalStatusEnum.Suspended, _) => $"Request unsuspended and restored to {newStatus}",
            _ => $"Status changed from {previousStatus} to {newStatus}"
        };
    }
}
