using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;
using DORSANO.Framework.Common;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A base read-only permanent storage-based resource manager.
    /// </summary>
    /// <typeparam name="TEntity">The type of contract entity to use.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of Entity Framework context entity to use.</typeparam>
    public abstract class ReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity> : IReadOnlyResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Null is allowed; every catch block checks it before logging, so a manager without a
        /// logger still returns its fallback result.
        /// </summary>
        protected readonly ILoggingService loggingService;

        /// <summary>
        /// Creates the search context query, with all the joins, groups and filters applied.
        /// </summary>
        /// <returns>The query to use.</returns>
        protected abstract IQueryable<TDataContextEntity> CreateSearchContextQuery();

        /// <summary>
        /// Builds the search criteria on top of the base query.
        /// </summary>
        /// <param name="entityQuery">The query to add criteria to.</param>
        /// <param name="searchCriteria">The search criteria to add to the query.</param>
        /// <returns>The search query with added criteria.</returns>
        protected abstract IQueryable<TDataContextEntity> BuildSearchCriteria(IQueryable<TDataContextEntity> entityQuery,
                                                                              TEntitySearchCriteria searchCriteria);

        /// <summary>
        /// Converts the Entity Framework model to a WCF contract.
        /// </summary>
        /// <param name="entity">The Entity Framework encapsulating the data.</param>
        /// <returns>The converted contract.</returns>
        protected abstract TEntity ConvertToContract(TDataContextEntity entity);

        /// <summary>
        /// The logger may be null; nothing here requires one.
        /// </summary>
        protected ReadOnlyResourceManager(ILoggingService loggingService)
        {
            this.loggingService = loggingService;
        }

        /// <summary>
        /// Searches the entity collection by using search criteria.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>A collection of entities that match the search criteria.</returns>
        public virtual async Task<TEntity[]> Search(TEntitySearchCriteria criteria)
        {
            try
            {
                // In loop mode at most one record is returned: the first match, or else the first
                // record of the fallback query.
                if (criteria.LoopSearch)
                {
                    List<TDataContextEntity> entities = new List<TDataContextEntity>();

                    // Only the first match is fetched; without an ordering applied in the derived
                    // queries, which one comes first is up to the database.
                    TDataContextEntity entity =
                        await
                        BuildSearchCriteria(CreateSearchContextQuery(),
                                            criteria).FirstOrDefaultAsync();

                    // When nothing matches, the fallback query ignores the filters by default, so
                    // a non-empty store always yields one record here.
                    if (entity == null)
                        entity = await CreateLoadFirstContextQuery(criteria).FirstOrDefaultAsync();

                    if (entity != null)
                    {
                        entities.Add(entity);
                    }

                    // The result holds zero or one contract, never more.
                    return entities.ConvertAll(x => this.ConvertToContract(x)).ToArray();
                }
                else
                {
                    // Prepare the query, apply the search criteria on top of it
                    return (await
                            BuildSearchCriteria(CreateSearchContextQuery(),
                                                criteria)
                                .ToListAsync()).ConvertAll(x => this.ConvertToContract(x)).ToArray();
                }
            }
            catch (Exception ex)
            {
                // A null criteria also lands here, as a NullReferenceException on LoopSearch, and
                // is logged like any query failure.
                if (this.loggingService != null)
                    this.loggingService.LogException(ex);

                // Callers cannot tell a failed search from one with no matches; both return an
                // empty array.
                return new TEntity[0];
            }
        }

        /// <summary>
        /// Creates the context query for searches, without filters. This allows for derived classes to create more intricate loading logic. The default implementation loads the first element from <see cref="CreateSearchContextQuery"/>. Keep in mind that this does not follow the search criteria.
        /// </summary>
        /// <returns>A first query element.</returns>
        protected virtual IQueryable<TDataContextEntity> CreateLoadFirstContextQuery(TEntitySearchCriteria searchCriteria)
        {
            // Checked even though the default implementation does not read the criteria; overrides
            // that do not call this base must check it themselves.
            if (searchCriteria == null)
                throw new ArgumentNullException(nameof(searchCriteria));

            return this.CreateSearchContextQuery();
        }
    }
}
