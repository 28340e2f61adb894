using System.Threading.Tasks;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A resource manager that also updates or inserts resources in permanent storage.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    public interface IPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
        : IReadOnlyResourceManager<TEntity, TEntitySearchCriteria>
    {
        /// <summary>
        /// Updates or inserts an entity into the permanent storage.
        /// </summary>
        /// <param name="entity">The entity to work with.</param>
        /// <returns>The errors that prevented the update; empty if it succeeded.</returns>
        Task<ResourceOperationError[]> Update(TEntity entity);

        /// <summary>
        /// Validates the entity in form.
        /// </summary>
        /// <param name="entity">The entity to operate on.</param>
        /// <returns>The validation errors found.</returns>
        ResourceValidationError[] ValidateInForm(TEntity entity);
    }
}
