using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;
using JetBrains.Annotations;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A resource manager that can also count the resources satisfying a search query.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of the entity in the data context.</typeparam>
    public abstract class
        CountingResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity> : ResourceManager
        <TEntity, TEntitySearchCriteria, TDataContextEntity>, ICountingResourceManager
        <TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CountingResourceManager{TEntity,TEntitySearchCriteria,TDataContextEntity}"/> class.
        /// </summary>
        /// <param name="loggingService">The logging service to use.</param>
        /// <param name="dateTimeProvider">The date time provider to use.</param>
        protected CountingResourceManager(ILoggingService loggingService, IDateTimeProvider dateTimeProvider)
            : base(loggingService, dateTimeProvider)
        {
        }

        /// <summary>
        /// Gets the count of all resources satisfying the search query.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>
        /// The number of resources that satisfy the search query, or -1 if an exception occurred.
        /// </returns>
        [ItemNotNull]
        public virtual async Task<int> Count(TEntitySearchCriteria criteria)
        {
            try
            {
                // Counting uses the search context and runs CountAsync in the database, so no
                // entities are loaded.
                return await BuildSearchCriteria(CreateSearchContextQuery(), criteria).CountAsync();
            }
            catch (Exception e)
            {
                // A null logging service is allowed; the exception is then swallowed without a
                // trace.
                if (loggingService != null)
                {
                    loggingService.LogException(e);
                }

                // -1 marks failure because a real count is never negative; callers must check for
                // it before using the value as a number.
                return -1;
            }
        }
    }
}
