/*
 * Priority levels from Low (0) to Urgent (3), used by both requests and approvals.
 */
namespace Melteria.Masterdata.Enums;

public enum Priority
{
    Low,
    Medium,
    High,
    Urgent
}
