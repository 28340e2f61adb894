using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;
using JetBrains.Annotations;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A resource manager over permanent storage that also supports deleting resources.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of the entity in the data context.</typeparam>
    public abstract class ResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
        : PermanentStorageResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>,
            IResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceManager{TEntity,TEntitySearchCriteria,TDataContextEntity}"/>
        /// class.
        /// </summary>
        /// <param name="loggingService">The logging service to use.</param>
        /// <param name="dateTimeProvider">The date time provider to use.</param>
        protected ResourceManager(ILoggingService loggingService, IDateTimeProvider dateTimeProvider)
            : base(loggingService, dateTimeProvider)
        {
        }

        /// <summary>
        /// Deletes the resources that satisfy the search criteria, together with their sub entities.
        /// </summary>
        /// <param name="criteria">Search criteria identifying which entities to delete.</param>
        /// <returns>
        /// A set of errors that occurred and prevented the resource operation to succeed. The set is
        /// empty if the operation succeeded.
        /// </returns>
        [NotNull]
        [ItemNotNull]
        public virtual async Task<ResourceOperationError[]> Delete([NotNull] TEntitySearchCriteria criteria)
        {
            try
            {
                // The query is built on the update/delete context, not the search context, so the
                // loaded entities can be removed by DeleteEntity on that same context.
                List<TDataContextEntity> entitiesToDelete =
                    await BuildSearchCriteria(CreateUpdateDeleteContextQuery(), criteria).ToListAsync();

                // An empty match is reported as a single not-found error, not as success, so
                // callers can tell that nothing was deleted.
                if (entitiesToDelete == null || entitiesToDelete.Count == 0)
                {
                    return new[]
                    {
                        new NotFoundResourceOperationError
                        {
                            // No single key is known here because the criteria may match any
                            // number of records.
                            ResourceKey = null,
                            OccurrenceMoment = dateTimeProvider == null ? DateTime.UtcNow : dateTimeProvider.Now(),
                            ResourceType = typeof(TEntity),
                            ErrorMessage = Resources.ErrorResourceNotFound
                        }
                    };
                }

                // Sub-entities go first so the records they hang off are never removed while
                // children still point at them; any error stops before the main delete.
                IEnumerable<ResourceOperationError> validationErrors = await DeleteSubEntities(entitiesToDelete, criteria);

                // Count() walks the sequence; for a lazy enumerable returned by an override it may
                // run twice, once here and once in ToArray.
                if (validationErrors.Count() > 0)
                {
                    return validationErrors.ToArray();
                }

				// Runs only when the sub-entity step returned no errors.
				validationErrors = await DeleteEntity(entitiesToDelete);

                if (validationErrors.Count() > 0)
                {
                    return validationErrors.ToArray();
                }

                // An empty array is the success signal; callers check Length rather than null.
                return new ResourceOperationError[0];
            }
            catch (Exception e)
            {
                // The logging service and date provider may both be null; each use is guarded so
                // the failure is still turned into an error result.
                if (loggingService != null)
                {
                    loggingService.LogException(e);
                }

                return new[]
                {
                    new ExceptionResourceOperationError
                    {
                        // Any exception, including one from the query itself, is returned as one
                        // error rather than rethrown, so Delete never faults for exceptions caught
                        // here.
                        ResourceKey = null,
                        ExceptionType = e.GetType(),
                        OccurrenceMoment = dateTimeProvider == null ? DateTime.UtcNow : dateTimeProvider.Now(),
                        ResourceType = typeof(TEntity),
                        ErrorMessage = string.Format(Resources.ErrorExceptionOccurredInUpdate, e.Message)
                    }
                };
            }
        }

        /// <summary>
        /// Deletes the entity.
        /// </summary>
        /// <param name="entities">The entities to delete.</param>
		/// <returns>Any errors that might have resulted from the delete operation.</returns>
        [NotNull]
        protected abstract Task<IEnumerable<ResourceOperationError>> DeleteEntity(
            [NotNull] IEnumerable<TDataContextEntity> entities);

        /// <summary>
        /// Deletes any sub entities that might be attached to the entity.
        /// </summary>
        /// <param name="entitiesToDelete">The entities to delete.</param>
		/// <param name="criteria">The original search criteria used to select the entities to delete.</param>
        /// <returns>Any errors that might have resulted from the delete operation.</returns>
        [NotNull]
        protected virtual Task<IEnumerable<ResourceOperationError>> DeleteSubEntities(
            [NotNull] IEnumerable<TDataContextEntity> entitiesToDelete,
			[NotNull] TEntitySearchCriteria criteria)
        {
			// Overrides that do not call this base do not check the criteria; the default returns
			// no errors, so only the main entities are deleted.
			if (criteria == null)
				throw new ArgumentException("The criteria cannot be null.", nameof(criteria));

            return Task.FromResult<IEnumerable<ResourceOperationError>>(new ResourceOperationError[0]);
        }
    }
}
