using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Transactions;
using DORSANO.Framework.Common;
using TransactionScopeOption = System.Transactions.TransactionScopeOption;

namespace DORSANO.Framework.Resources.Implementation
{
	/// <summary>
	/// A transactional resource manager that also counts resources.
	/// </summary>
    /// <typeparam name="TEntity">The generic type of the entity which is managed by this resource manager.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the entity's search criteria.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of the data context entity mapped to the <typeparamref name="TEntity" />.</typeparam>
    public abstract class TransactionalCountingResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity> : CountingResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>,
        ICountingResourceManager<TEntity, TEntitySearchCriteria>,
        IResourceManager<TEntity, TEntitySearchCriteria>,
        IPermanentStorageResourceManager<TEntity, TEntitySearchCriteria>,
        IReadOnlyResourceManager<TEntity, TEntitySearchCriteria>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="TransactionalCountingResourceManager{TEntity,TEntitySearchCriteria,TDataContextEntity}" />
		/// class.
		/// </summary>
		/// <param name="loggingService">The logging service.</param>
		/// <param name="dateTimeProvider">The date time provider.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="dateTimeProvider" /> is <see langword="null" />.
		/// </exception>
		protected TransactionalCountingResourceManager([NotNull] ILoggingService loggingService, [NotNull] IDateTimeProvider dateTimeProvider)
            : base(loggingService, dateTimeProvider)
        {
        }

		/// <summary>
		/// Counts the number of entities, according to the given search criteria.
		/// </summary>
		/// <param name="criteria">The search criteria.</param>
		/// <returns>Item count.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="criteria" /> is null.</exception>
		/// <exception cref="ObjectDisposedException">The resource manager has been disposed.</exception>
		[ContractRuntimeIgnored]
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = false)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        public override async Task<int> Count(TEntitySearchCriteria criteria)
        {
            // Joins the caller's flowed transaction when one is present. Async flow keeps the
            // ambient transaction across the await.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                int result = await base
                    .Count(criteria)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // A count makes no changes, so it always completes once the base call returns
                // without throwing.
                ts.Complete();
                // Without this call the operation-level transaction is not completed, because
                // auto-complete is turned off.
                OperationContext.Current.SetTransactionComplete();
                return result;
            }
        }

		/// <summary>
		/// Returns a set of entities, according to the given search criteria.
		/// </summary>
		/// <param name="criteria">The search criteria.</param>
		/// <returns>The matching entities.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="criteria" /> is null.</exception>
		/// <exception cref="ObjectDisposedException">The resource manager has been disposed.</exception>
		[ContractRuntimeIgnored]
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = false)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        public override async Task<TEntity[]> Search(TEntitySearchCriteria criteria)
        {
            // Joins the flowed transaction so the search sees the caller's pending changes.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                TEntity[] result = await base
                    .Search(criteria)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Completes unconditionally after a successful search, unlike Update and Delete,
                // which depend on the error list.
                ts.Complete();
                OperationContext.Current.SetTransactionComplete();
                return result;
            }
        }

		/// <summary>
		/// Updates the specified entity.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <returns>
		/// The possible errors that occurred on entity update. Should be an empty array.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="entity" /> is null.</exception>
		/// <exception cref="ObjectDisposedException">The resource manager has been disposed.</exception>
		[ContractRuntimeIgnored]
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = false)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        public override async Task<ResourceOperationError[]> Update(TEntity entity)
        {
            // The update joins the flowed transaction, so its writes commit or roll back together
            // with the caller's work.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                ResourceOperationError[] result = await base
                    .Update(entity)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Commits only when no errors were reported. For example, one validation error
                // gives Length 1, so the scope is disposed without completing and the update is
                // rolled back while the errors are still returned to the caller. A null result
                // would throw here, which also aborts the transaction.
                if (result.Length == 0)
                {
                    // Both votes are required: the local scope and the WCF operation transaction
                    // each have to be marked complete.
                    ts.Complete();
                    OperationContext.Current.SetTransactionComplete();
                }

                // Returning inside the using block disposes the scope first, so a failed update
                // has already been rolled back before the caller receives the errors.
                return result;
            }
        }

		/// <summary>
		/// Deletes entities given by the defined criteria.
		/// </summary>
		/// <param name="criteria">The criteria.</param>
		/// <returns>
		/// The possible errors that occurred on entity delete. Should be an empty array.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="criteria" /> is null.</exception>
		/// <exception cref="ObjectDisposedException">The resource manager has been disposed.</exception>
		[ContractRuntimeIgnored]
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = false)]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        public override async Task<ResourceOperationError[]> Delete(TEntitySearchCriteria criteria)
        {
            // Delete by criteria runs in the flowed transaction, so a partial delete can be undone
            // as a whole.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                ResourceOperationError[] result = await base
                    .Delete(criteria)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // A non-empty error list leaves the transaction uncompleted, which rolls back
                // every row deleted by this call. For example, 3 rows deleted and 1 error means 0
                // rows removed.
                if (result.Length == 0)
                {
                    // Both completion calls happen only on success; omitting either one would
                    // abort the whole transaction.
                    ts.Complete();
                    OperationContext.Current.SetTransactionComplete();
                }

                return result;
            }
        }
    }
}
