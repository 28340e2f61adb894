using System.Threading.Tasks;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A permanent storage resource manager that also counts resources.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    public interface ICountingPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
        : IPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
    {
        /// <summary>
        /// Counts the entities in the collection by using search criteria.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>The number of matching entities, or -1 if an error occurred.</returns>
        Task<int> Count(TEntitySearchCriteria criteria);
    }
}
