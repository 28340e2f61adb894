using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A base permanent storage resource manager with count functionality.
    /// </summary>
    /// <typeparam name="TEntity">The type of contract entity to use.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of Entity Framework context entity to use.</typeparam>
    public abstract class CountingPermanentStorageResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
        : PermanentStorageResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>,
        ICountingPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Both services may be null; see the base class.
        /// </summary>
        protected CountingPermanentStorageResourceManager(ILoggingService loggingService, IDateTimeProvider dateTimeProvider) : base(loggingService, dateTimeProvider)
        {
        }

        /// <summary>
        /// Counts the entities in the collection by using search criteria.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>
        /// The number of entities that match the search criteria, or -1 if an error occurred.
        /// </returns>
        public virtual async Task<int> Count(TEntitySearchCriteria criteria)
        {
            // The count uses the same filtered query as a normal search, so it matches the number
            // of rows a search without LoopSearch returns.
            try
            {
                return await BuildSearchCriteria(this.CreateSearchContextQuery(), criteria)
                                 .CountAsync();
            }
            catch (Exception ex)
            {
                if (this.loggingService != null)
                    this.loggingService.LogException(ex);

                // -1 marks a failure, keeping it distinct from a valid zero count; callers must
                // test for it before using the value.
                return -1;
            }
        }
    }
}
