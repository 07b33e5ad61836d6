/*
 * Contract for running the requests portal database schema migration asynchronously.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.Data;

public interface IRequestsPortalDbSchemaMigrator
{
    Task MigrateAsync();
}
