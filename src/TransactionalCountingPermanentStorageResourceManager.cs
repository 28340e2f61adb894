using System;
using System.Data.Entity;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Transactions;
using DORSANO.Framework.Common;
using JetBrains.Annotations;

namespace DORSANO.Framework.Resources.Implementation
{
    /// <summary>
    /// A counting permanent storage resource manager whose operations run inside a flowed service transaction.
    /// </summary>
    /// <typeparam name="TEntity">The type of the resource entity.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the search criteria.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of the entity in the data context.</typeparam>
    public abstract class
        TransactionalCountingPermanentStorageResourceManager<TEntity, TEntitySearchCriteria,
            TDataContextEntity> :
                CountingPermanentStorageResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionalCountingPermanentStorageResourceManager{TEntity,TEntitySearchCriteria,TDataContextEntity}"/>
        /// class.
        /// </summary>
        /// <param name="loggingService">The logging service to use.</param>
        /// <param name="dateTimeProvider">The date time provider to use.</param>
        public TransactionalCountingPermanentStorageResourceManager(ILoggingService loggingService,
            IDateTimeProvider dateTimeProvider) : base(loggingService, dateTimeProvider)
        {
        }

        /// <summary>
        /// Gets the count of all resources satisfying the search query.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>
        /// The number of resources that satisfy the search query.
        /// </returns>
        [OperationBehavior(TransactionAutoComplete = false, TransactionScopeRequired = true)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [ItemNotNull]
        public override async Task<int> Count(TEntitySearchCriteria criteria)
        {
            // Required joins a transaction flowed in by the client when there is one, else starts
            // a new one; async flow lets the ambient transaction follow the await onto another
            // thread.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required,
                TransactionScopeAsyncFlowOption.Enabled))
            {
                int result = await base.Count(criteria);

                // Since the base Count catches exceptions and returns -1, the scope is completed
                // even when counting failed.
                scope.Complete();

                // TransactionAutoComplete is false, so the service must vote explicitly; without
                // this call the operation's transaction is not completed. OperationContext.Current
                // must exist, so this works only when called as a WCF operation.
                OperationContext.Current.SetTransactionComplete();

                return result;
            }
        }

        /// <summary>
        /// Searches for resources that satisfy the specified search criteria.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <returns>
        /// An array of <typeparamref name="TEntity" /> that represent the result of the search, ordered according to
        /// the supplied criteria.
        /// </returns>
        [OperationBehavior(TransactionAutoComplete = false, TransactionScopeRequired = true)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [ItemNotNull]
        public override async Task<TEntity[]> Search(TEntitySearchCriteria criteria)
        {
            // Same transaction setup as Count; the read takes part in any flowed transaction.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required,
                TransactionScopeAsyncFlowOption.Enabled))
            {
                // Scope is completed whatever the base search returned.
                TEntity[] result = await base.Search(criteria);

                scope.Complete();

                OperationContext.Current.SetTransactionComplete();

                return result;
            }
        }

        /// <summary>
        /// Updates the resource in the permanent storage.
        /// </summary>
        /// <param name="entity">The entity to submit.</param>
        /// <returns>
        /// A set of errors that prevented the update; the set is empty if the update succeeded.
        /// </returns>
        [OperationBehavior(TransactionAutoComplete = false, TransactionScopeRequired = true)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [ItemNotNull]
        public override async Task<ResourceOperationError[]> Update(TEntity entity)
        {
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required,
                TransactionScopeAsyncFlowOption.Enabled))
            {
                ResourceOperationError[] result = await base.Update(entity);

                // Only a clean update commits; with any error the scope is disposed without
                // Complete, which rolls back the ambient transaction and, when flowed, dooms the
                // caller's transaction.
                if (result.Length == 0)
                {
                    scope.Complete();

                    // Skipped on error so the service never votes to commit a failed update.
                    OperationContext.Current.SetTransactionComplete();
                }

                return result;
            }
        }
    }
}
