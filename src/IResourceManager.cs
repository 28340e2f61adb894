using System.Threading.Tasks;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A permanent storage resource manager that also deletes resources.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    public interface IResourceManager<TEntity, TEntitySearchCriteria>
        : IPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
    {
        /// <summary>
        /// Deletes the resources that satisfy the search criteria.
        /// </summary>
        /// <param name="criteria">Search criteria identifying which entities to delete.</param>
        /// <returns>The errors that prevented the delete; empty if it succeeded.</returns>
        Task<ResourceOperationError[]> Delete(TEntitySearchCriteria criteria);
    }
}
