using System;

namespace DORSANO.Framework.Common
{
    /// <summary>
    /// Logs the exceptions that the resource managers catch.
    /// </summary>
    public interface ILoggingService
    {
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        void LogException(Exception exception);
    }
}
