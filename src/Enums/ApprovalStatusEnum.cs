/*
 * The states of an approval request; Pending, value 0, is the default.
 */
namespace Melteria.RequestsPortal.Enums;

public enum ApprovalStatusEnum
{
    Pending,
    Submitted,
    Approved,
    Rejected,
    Cancelled,
    Suspended,
    AwaitingPatientApproval,
    PendingUploadPatientApproval,
    Observation,
    Admitted,
    Discharged
}
