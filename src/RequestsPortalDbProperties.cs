/*
 * Holds the module's connection string name, plus a settable table prefix and a schema that is
 * null by default.
 */
namespace Melteria.RequestsPortal;

public static class RequestsPortalDbProperties
{
    public const string ConnectionStringName = "RequestsPortal";

    public static string DbTablePrefix { get; set; } = "RequestsPortal";

    public static string DbSchema { get; set; } = null;
}
