// Stand-in for the service host's side of WCF (System.ServiceModel), which net10.0 lacks and no
// served package provides. It declares only the members that the transactional managers use;
// OperationContext.Current is set by whoever acts as the host (the example, the tests), and
// SetTransactionComplete only records the operation's vote, where that host can read it.
using System.Threading;

namespace System.ServiceModel
{
    /// <summary>
    /// Declares how a service operation runs; read by the real host, only declared here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationBehaviorAttribute : Attribute
    {
        public bool TransactionScopeRequired { get; set; }

        public bool TransactionAutoComplete { get; set; }
    }

    /// <summary>
    /// Whether a client's transaction may flow into a service operation.
    /// </summary>
    public enum TransactionFlowOption
    {
        Allowed
    }

    /// <summary>
    /// Declares whether an operation accepts a flowed transaction; only declared here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TransactionFlowAttribute : Attribute
    {
        public TransactionFlowAttribute(TransactionFlowOption transactions)
        {
        }
    }

    /// <summary>
    /// The context of the service operation being run.
    /// </summary>
    public sealed class OperationContext
    {
        private static readonly AsyncLocal<OperationContext> current = new AsyncLocal<OperationContext>();

        /// <summary>
        /// The current operation's context; it flows across awaits, as the host's does.
        /// </summary>
        public static OperationContext Current
        {
            get { return current.Value; }
            set { current.Value = value; }
        }

        /// <summary>
        /// Whether the operation voted to complete its transaction.
        /// </summary>
        public bool TransactionCompleted { get; private set; }

        /// <summary>
        /// Votes to complete the operation's transaction.
        /// </summary>
        public void SetTransactionComplete()
        {
            TransactionCompleted = true;
        }
    }
}
