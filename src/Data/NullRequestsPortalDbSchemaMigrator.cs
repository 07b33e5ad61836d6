using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.Data;

/* This is used if database provider does't define
 * IRequestsPortalDbSchemaMigrator implementation.
 */
public class NullRequestsPortalDbSchemaMigrator : IRequestsPortalDbSchemaMigrator, ITransientDependency
{
    /// <summary>
    /// Completes at once without touching any database, so callers can always await it.
    /// </summary>
    public Task MigrateAsync()
    {
        return Task.CompletedTask;
    }
}
