using System;

namespace DORSANO.Framework.Common
{
    /// <summary>
    /// Provides the current time, used to stamp resource operation errors.
    /// </summary>
    public interface IDateTimeProvider
    {
        /// <summary>
        /// Gets the current time.
        /// </summary>
        /// <returns>The current time.</returns>
        DateTime Now();
    }
}
