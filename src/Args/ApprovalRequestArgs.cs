/*
 * Plain input bags for an approval request: creating it, updating its details, approving it and
 * writing one audit log entry. They carry no checks of their own: a non-nullable string left unset
 * is null, and an unset enum or date keeps its default.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Enums;

namespace Melteria.RequestsPortal.Args;

public class CreateApprovalRequestArgs
{
    public Guid Id { get; set; }
    public string? SourceModule { get; set; }
    public Guid? SourceReferenceId { get; set; }
    public string PatientName { get; set; }
    public string PatientId { get; set; }
    public string? PatientMobileNumber { get; set; }
    public Guid InsuranceProviderId { get; set; }
    public string InsuranceProviderName { get; set; }
    public string? PolicyNumber { get; set; }
    public Guid ReferringPhysicianId { get; set; }
    public string ReferringPhysicianName { get; set; }
    public ApprovalVisitTypeEnum VisitType { get; set; }
    /// <summary>
    /// Left unset, Status is Pending, the enum's first member; the example host does not set it.
    /// </summary>
    public ApprovalStatusEnum Status { get; set; }
    public Priority Priority { get; set; }
    public DateTime RequestDate { get; set; }
    public DateTime? SubmissionDate { get; set; }
    public DateTime? DecisionDate { get; set; }
    public string? Notes { get; set; }
    /// <summary>File id and file name of each supporting document.</summary>
    public List<(Guid FileId, string FileName)>? SupportingDocuments { get; set; }
    /// <summary>Service id and service name of each requested service.</summary>
    public List<(Guid ServiceId, string ServiceName)>? Services { get; set; }
    public string? CreatorId { get; set; }
    public string? CreatorName { get; set; }
}

/// <summary>
/// Carries the same patient, insurer, physician and visit fields as the create args, without the
/// id, source, status, dates and documents, and adds who modified the request.
/// </summary>
public class UpdateApprovalRequestDetailsArgs
{
    public string PatientName { get; set; }
    public string PatientId { get; set; }
    public string? PatientMobileNumber { get; set; }
    public Guid InsuranceProviderId { get; set; }
    public string InsuranceProviderName { get; set; }
    public string? PolicyNumber { get; set; }
    public Guid ReferringPhysicianId { get; set; }
    public string ReferringPhysicianName { get; set; }
    public ApprovalVisitTypeEnum VisitType { get; set; }
    public Priority Priority { get; set; }
    public DateTime RequestDate { get; set; }
    public string? Notes { get; set; }
    public List<(Guid ServiceId, string ServiceName)>? Services { get; set; }
    public string? ModifierId { get; set; }
    public string? ModifierName { get; set; }
}

/// <summary>
/// ApprovalExpiryDate, InsuranceValue and PatientValue may be null. The example host fills
/// PatientValue from the portal's co-payment and passes Guid.Empty as ApproverId.
/// </summary>
public class ApproveApprovalRequestArgs
{
    public Guid ApproverId { get; set; }
    public string ApproverName { get; set; }
    public DateTime ApprovalTime { get; set; }
    public DateTime? ApprovalExpiryDate { get; set; }
    public decimal? InsuranceValue { get; set; }
    public decimal? PatientValue { get; set; }
    public string? ApprovalNotes { get; set; }
}

/// <summary>
/// One status change: PreviousStatus and NewStatus are the pair the example host prints as previous
/// -&gt; new. CreatorId is a string here, unlike the Guid in CreateRequestLogArgs.
/// </summary>
public class CreateApprovalRequestLogArgs
{
    public Guid ApprovalRequestId { get; set; }
    public ApprovalStatusEnum PreviousStatus { get; set; }
    public ApprovalStatusEnum NewStatus { get; set; }
    public string CreatorId { get; set; }
    public string CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
    public string ActionDescription { get; set; }
}
