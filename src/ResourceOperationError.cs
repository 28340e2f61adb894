using System;

namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// An error that prevented a resource operation from succeeding.
    /// </summary>
    public class ResourceOperationError
    {
        /// <summary>
        /// Gets or sets the key of the resource involved, or null when no single key is known.
        /// </summary>
        public object ResourceKey { get; set; }

        /// <summary>
        /// Gets or sets the moment the error occurred.
        /// </summary>
        public DateTime OccurrenceMoment { get; set; }

        /// <summary>
        /// Gets or sets the contract type of the resource involved.
        /// </summary>
        public Type ResourceType { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
