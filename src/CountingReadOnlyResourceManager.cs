using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A base read-only permanent storage-based resource manager with count functionality.
    /// </summary>
    /// <typeparam name="TEntity">The type of contract entity to use.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of Entity Framework context entity to use.</typeparam>
    public abstract class CountingReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
        : ReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>,
        ICountingReadOnlyResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// The logger may be null; see the base class.
        /// </summary>
        protected CountingReadOnlyResourceManager(ILoggingService loggingService) : base(loggingService)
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
            // Same filtered query as a normal search, counted in the database without loading
            // rows.
            try
            {
                return await BuildSearchCriteria(this.CreateSearchContextQuery(), criteria)
                                 .CountAsync();
            }
            catch (Exception ex)
            {
                if (this.loggingService != null)
                    this.loggingService.LogException(ex);

                // -1 marks a failure, keeping it distinct from a valid zero count; a null criteria
                // or a query error both end here.
                return -1;
            }
        }
    }
}
