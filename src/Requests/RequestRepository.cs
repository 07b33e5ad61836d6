using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.RequestsPortal.Requests;

/// <summary>
/// Requests kept in the application's in-memory store, the same table that
/// IRepository&lt;RequestEntity, Guid&gt; reads and writes.
/// </summary>
public class RequestRepository : InMemoryRepository<RequestEntity, Guid>, IRequestRepository, ITransientDependency
{
    public RequestRepository(InMemoryDataStore store) : base(store)
    {
    }
}
