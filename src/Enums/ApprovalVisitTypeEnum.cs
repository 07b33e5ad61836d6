/*
 * An approval request's visit kind; Inpatient, value 0, is the default.
 */
namespace Melteria.RequestsPortal.Enums;

public enum ApprovalVisitTypeEnum
{
    Inpatient,
    Outpatient
}
