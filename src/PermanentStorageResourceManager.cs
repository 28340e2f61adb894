using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;
using System.Collections.Generic;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A base permanent storage resource manager.
    /// </summary>
    /// <typeparam name="TEntity">The type of contract entity to use.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of Entity Framework context entity to use.</typeparam>
    public abstract class PermanentStorageResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
            : ReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>,
              IPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Optional; when null, error timestamps fall back to DateTime.UtcNow.
        /// </summary>
        protected readonly IDateTimeProvider dateTimeProvider;

        /// <summary>
        /// Creates the context query to use during update or delete processes.
        /// </summary>
        /// <returns>The EF query to use.</returns>
        protected abstract IQueryable<TDataContextEntity> CreateUpdateDeleteContextQuery();

        /// <summary>
        /// Translates the contract entity to EF query for exactly determining the item that should be updated or deleted.
        /// </summary>
        /// <param name="query">The prepared base query.</param>
        /// <param name="entity">The entity to use.</param>
        /// <returns>A query that precisely identifies the desired item.</returns>
        protected abstract IQueryable<TDataContextEntity> IdentifyItemForUpdateAndDelete(
            IQueryable<TDataContextEntity> query, TEntity entity);

        /// <summary>
        /// Creates entity from the DAL model.
        /// </summary>
        /// <returns>A new entity instance from the DAL.</returns>
        protected abstract TDataContextEntity CreateEntityForInsert();

        /// <summary>
        /// Executes the update actions to the permanent storage.
        /// </summary>
        /// <param name="entity">The entity to update or insert.</param>
        /// <returns>A list of errors and warnings.</returns>
        protected abstract Task<IEnumerable<ResourceOperationError>> ExecuteUpdate(TDataContextEntity entity);

        /// <summary>
        /// Both services may be null; failures are then unlogged and stamped with UTC time.
        /// </summary>
        protected PermanentStorageResourceManager(ILoggingService loggingService, IDateTimeProvider dateTimeProvider) : base(loggingService)
        {
            this.dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// Updates or inserts an entity into the permanent storage.
        /// </summary>
        /// <param name="entity">The entity to work with.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<ResourceOperationError[]> Update(TEntity entity)
        {
            // Any exception, including a duplicate match from SingleOrDefaultAsync or a failure in
            // the mapping hooks, is turned into a single error entry rather than thrown.
            try
            {
                // Create the base query
                var query = this.CreateUpdateDeleteContextQuery();

                // Get the entity from the DAL by first applying the identification query
                var item =
                    await
                    IdentifyItemForUpdateAndDelete(query, entity)
                        .SingleOrDefaultAsync();

                // If the entity hasn't been located
                if (item == null)
                {
                    // We are creating a new entity
                    item = this.CreateEntityForInsert();

                    // This function call maps properties that should only be mapped during insert
                    this.MapInsertOnlyProperties(item, entity);
                }

                // This function call maps properties that should be mapped during insert or update
                this.MapUpdateProperties(item, entity);

                // Execute the update, save the changes in the DB, and return any errors or warnings as required
                return (await this.ExecuteUpdate(item)).ToArray();
            }
            catch (Exception ex)
            {
                if (this.loggingService != null)
                    this.loggingService.LogException(ex);

                // The array always holds exactly one entry, describing the exception's type,
                // message and the contract type involved.
                return
                    new ResourceOperationError[]
                    {
                        new ExceptionResourceOperationError
                        {
                            // Only the type is kept, not the exception itself; the stack trace
                            // reaches only the logger.
                            ExceptionType = ex.GetType(),
                            OccurrenceMoment = this.dateTimeProvider == null ? DateTime.UtcNow : this.dateTimeProvider.Now(),
                            ResourceType = typeof(TEntity),
                            ErrorMessage = string.Format(Resources.ErrorExceptionOccurredInUpdate, ex.Message)
                        }
                    };
            }
        }

        /// <summary>
        /// Maps the specific contract entity to a DAL entity, and only in the event that it is a new entity.
        /// </summary>
        /// <param name="contextEntity">The DAL entity, possibly newly created.</param>
        /// <param name="entity">The contract entity from the parameters.</param>
        protected virtual void MapInsertOnlyProperties(TDataContextEntity contextEntity, TEntity entity)
        {
        }

        /// <summary>
        /// Maps the contract entity to a DAL entity whenever an update is performed.
        /// </summary>
        /// <param name="contextEntity">The DAL entity, newly created or just fetched.</param>
        /// <param name="entity">The contract entity from the parameters.</param>
        protected virtual void MapUpdateProperties(TDataContextEntity contextEntity, TEntity entity)
        {
        }

        /// <summary>
        /// Validates the entity in form. The default implementation reports no errors.
        /// </summary>
        /// <param name="entity">The entity to operate on.</param>
        public virtual ResourceValidationError[] ValidateInForm(TEntity entity)
        {
            // Returns an empty array, never null, so callers can check Length without a null test.
            return new ResourceValidationError[0];
        }
    }
}
