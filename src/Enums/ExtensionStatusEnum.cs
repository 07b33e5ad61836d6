/*
 * The states of an approval extension; Pending, value 0, is the default.
 */
namespace Melteria.RequestsPortal.Enums;

public enum ExtensionStatusEnum
{
    Pending,
    Submitted,
    Approved,
    Rejected,
    Cancelled,
    Suspended
}
