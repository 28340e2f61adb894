using System;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A resource operation error caused by an exception.
    /// </summary>
    public class ExceptionResourceOperationError : ResourceOperationError
    {
        /// <summary>
        /// Gets or sets the type of the exception that occurred.
        /// </summary>
        public Type ExceptionType { get; set; }
    }
}
