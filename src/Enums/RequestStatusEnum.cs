/*
 * The states of a helpdesk request; New, value 0, is the default.
 */
namespace Melteria.RequestsPortal.Enums;

public enum RequestStatusEnum
{
    New,
    InReview,
    InPogress,
    Solved,
    Closed,
    Escalated
}
