/*
 * Escalation kinds; no members are declared, so a default value is an unnamed 0.
 */
namespace Melteria.RequestsPortal.Enums;

public enum EscalationTypeEnum
{
}
