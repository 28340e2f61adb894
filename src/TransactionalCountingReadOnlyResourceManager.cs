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
	/// A transactional read-only resource manager that also counts resources.
	/// </summary>
    /// <typeparam name="TEntity">The generic type of the entity which is managed by this resource manager.</typeparam>
    /// <typeparam name="TEntitySearchCriteria">The type of the entity's search criteria.</typeparam>
    /// <typeparam name="TDataContextEntity">The type of the data context entity mapped to the <typeparamref name="TEntity" />.</typeparam>
    public abstract class TransactionalCountingReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity> : CountingReadOnlyResourceManager<TEntity, TEntitySearchCriteria, TDataContextEntity>
        where TEntity : class, new()
        where TEntitySearchCriteria : SearchCriteria
    {
		/// <summary>
		/// Initializes a new instance of the
		/// <see
		///     cref="TransactionalCountingReadOnlyResourceManager{TEntity,TEntitySearchCriteria,TDataContextEntity}"/>
		/// class.
		/// </summary>
		/// <param name="loggingService">The logging service.</param>
		public TransactionalCountingReadOnlyResourceManager([NotNull] ILoggingService loggingService)
            : base(loggingService)
        {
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
            // Joins the transaction flowed in from the caller, or starts a new one when none
            // flowed. Async flow must be enabled, since without it the ambient transaction would
            // be lost after the await resumes on another thread.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Continuing off the captured context is acceptable here because nothing after the
                // await depends on it; the transaction travels with the async flow instead.
                TEntity[] result = await base
                    .Search(criteria)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Completing the scope only votes to commit. If the base search throws, this line
                // is skipped and disposing the scope rolls the transaction back.
                ts.Complete();
                // TransactionAutoComplete is false, so the service operation must report
                // completion itself. Otherwise the operation's transaction would be aborted even
                // though the search succeeded.
                OperationContext.Current.SetTransactionComplete();
                return result;
            }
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
            // Same scope setup as Search. A read-only count still runs inside the flowed
            // transaction, so it sees that transaction's uncommitted changes.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
            {
                int result = await base
                    .Count(criteria)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Voting here, after the count, means an exception from the base count leaves the
                // scope incomplete and rolls it back on dispose.
                ts.Complete();
                // Needed because TransactionAutoComplete is false on this operation.
                OperationContext.Current.SetTransactionComplete();
                return result;
            }
        }
    }
}
