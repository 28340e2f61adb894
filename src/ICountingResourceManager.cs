using System.Threading.Tasks;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A resource manager that also counts resources.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    public interface ICountingResourceManager<TEntity, TEntitySearchCriteria>
        : IResourceManager<TEntity, TEntitySearchCriteria>
    {
        /// <summary>
        /// Gets the count of all resources satisfying the search query.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>The number of matching resources, or -1 if an exception occurred.</returns>
        Task<int> Count(TEntitySearchCriteria criteria);
    }
}
