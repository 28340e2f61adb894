using System.Threading.Tasks;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A resource manager that searches resources.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    public interface IReadOnlyResourceManager<TEntity, TEntitySearchCriteria>
    {
        /// <summary>
        /// Searches the entity collection by using search criteria.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>A collection of entities that match the search criteria.</returns>
        Task<TEntity[]> Search(TEntitySearchCriteria criteria);
    }
}
