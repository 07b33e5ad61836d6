/*
 * The action a helpdesk request log entry records; NewOpenedRequest is the default.
 */
namespace Melteria.RequestsPortal.Enums;

public enum RequestLogActionEnum
{
    NewOpenedRequest,
    Closed,
    ReOpened,
    Solved,
    InProgress
}
