// Stand-in for the repository contract of Volo.Abp.Ddd.Domain and for an ABP data provider: NuGet serves
// neither here, so entities are kept in memory, one store per application.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        /// <summary>Throws when no entity has the id.</summary>
        Task<TEntity> GetAsync(TKey id, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<IQueryable<TEntity>> GetQueryableAsync();
    }

    /// <summary>The application's tables, one per entity type.</summary>
    public class InMemoryDataStore
    {
        private readonly ConcurrentDictionary<Type, object> _tables = new();

        public ConcurrentDictionary<TKey, TEntity> Table<TEntity, TKey>() where TKey : notnull =>
            (ConcurrentDictionary<TKey, TEntity>)_tables.GetOrAdd(typeof(TEntity), _ => new ConcurrentDictionary<TKey, TEntity>());
    }

    public class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
        where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, TEntity> _table;

        public InMemoryRepository(InMemoryDataStore store)
        {
            _table = store.Table<TEntity, TKey>();
        }

        /// <summary>
        /// Throws KeyNotFoundException, where ABP's GetAsync throws EntityNotFoundException.
        /// </summary>
        public Task<TEntity> GetAsync(TKey id, CancellationToken cancellationToken = default) =>
            _table.TryGetValue(id, out var entity)
                ? Task.FromResult(entity)
                : throw new KeyNotFoundException($"There is no {typeof(TEntity).Name} with id {id}.");

        /// <summary>
        /// Adds at once whatever autoSave says and fills no audit fields, where ABP fills audit
        /// fields on insert and saves through the unit of work.
        /// </summary>
        public Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default) =>
            _table.TryAdd(entity.Id, entity)
                ? Task.FromResult(entity)
                : throw new InvalidOperationException($"A {typeof(TEntity).Name} with id {entity.Id} already exists.");

        public Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            _table[entity.Id] = entity;
            return Task.FromResult(entity);
        }

        public Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // Always removes the row, where ABP soft-deletes entities that implement ISoftDelete.
            _table.TryRemove(id, out _);
            return Task.CompletedTask;
        }

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
            Task.FromResult(_table.Values.AsQueryable().Any(predicate));

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult(_table.Values.AsQueryable());
    }
}
