using System;
using System.Data.SqlClient;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Data.SqlClient;

namespace SSMSAddin.Database.Utils
{
    /// <summary>
    /// Provides retry logic for database operations that may fail due to transient connection issues.
    /// </summary>
    public static class ConnectionRetryHelper
    {
        /// <summary>
        /// Default maximum number of retry attempts.
        /// </summary>
        public const int DefaultMaxRetries = 3;

        /// <summary>
        /// Default base delay in milliseconds between retries (uses exponential backoff).
        /// </summary>
        public const int DefaultBaseDelayMs = 1000;

        /// <summary>
        /// Determines if a SQL exception is retryable (transient connection issue).
        /// </summary>
        /// <param name="ex">The exception to check.</param>
        /// <returns>True if the exception represents a transient connection issue that may succeed on retry.</returns>
        public static bool IsRetryableConnectionError(Exception ex)
        {
            switch (ex)
            {
                // Check for SQL connection-related errors
                case System.Data.SqlClient.SqlException sqlEx:
                    return IsRetryableSqlNumber(sqlEx.Number);

                case ExecutionFailureException execFail when execFail.InnerException is System.Data.SqlClient.SqlException innerSqlSr:
                    return IsRetryableSqlNumber(innerSqlSr.Number);

                case Microsoft.Data.SqlClient.SqlException msSql:
                    return IsRetryableSqlNumber(msSql.Number);

                case ExecutionFailureException execFail when execFail.InnerException is Microsoft.Data.SqlClient.SqlException innerMsSql:
                    return IsRetryableSqlNumber(innerMsSql.Number);

                case System.ComponentModel.Win32Exception winEx
                when winEx.Message is string msg && (msg.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("aborted by the software", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("connection was reset", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0):
                    return true;

                // Connection-related InvalidOperationException
                case InvalidOperationException ioe
                when ioe.Message is string msg &&  (msg.IndexOf("connection is closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("connection fatal error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("requires an open and available Connection", StringComparison.OrdinalIgnoreCase) >= 0):
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Executes an action with retry logic for transient connection errors.
        /// </summary>
        /// <typeparam name="T">The return type of the operation.</typeparam>
        /// <param name="operation">The operation to execute.</param>
        /// <param name="maxRetries">Maximum number of retry attempts (default: 3).</param>
        /// <param name="baseDelayMs">Base delay between retries in milliseconds (default: 1000ms).</param>
        /// <param name="operationName">Name of the operation.</param>
        /// <returns>The result of the operation.</returns>
        /// <exception cref="Exception">Rethrows the original exception if all retries are exhausted.</exception>
        public static T ExecuteWithRetry<T>(
            Func<T> operation,
            int maxRetries = DefaultMaxRetries,
            int baseDelayMs = DefaultBaseDelayMs,
            string operationName = null
        )
        {
            Exception lastException = null;

            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                try
                {
                    return operation();
                }
                catch (Exception ex) when (IsRetryableConnectionError(ex) && attempt < maxRetries)
                {
                    lastException = ex;
                    int delay = baseDelayMs * (int)Math.Pow(2, attempt); // Exponential backoff

                    Thread.Sleep(delay);
                }
            }

            // Should not reach here, but just in case
            throw lastException ?? new InvalidOperationException("Retry logic error: no exception captured");
        }

        /// <summary>
        /// Executes an action with retry logic for transient connection errors.
        /// </summary>
        /// <param name="operation">The operation to execute.</param>
        /// <param name="maxRetries">Maximum number of retry attempts (default: 3).</param>
        /// <param name="baseDelayMs">Base delay between retries in milliseconds (default: 1000ms).</param>
        /// <param name="operationName">Name of the operation.</param>
        public static void ExecuteWithRetry(
            Action operation,
            int maxRetries = DefaultMaxRetries,
            int baseDelayMs = DefaultBaseDelayMs,
            string operationName = null
        )
        {
            ExecuteWithRetry(() =>
            {
                operation();
                return true;
            }, maxRetries, baseDelayMs, operationName);
        }

        /// <summary>
        /// Checks if a SQL error number represents a transient/retryable error.
        /// </summary>
        private static bool IsRetryableSqlNumber(int number)
        {
            return number switch
            {
                // Common transient errors that can succeed on retry
                2 => true,      // Timeout expired
                53 => true,     // Could not open a connection to SQL Server
                64 => true,     // Specified network name is no longer available
                121 => true,    // Semaphore timeout
                233 => true,    // No process on other end of pipe (common after long idle)
                1205 => true,   // Deadlock victim
                4060 => true,   // Cannot open database requested
                // Network-related errors
                10053 => true,  // Software caused connection abort (WSAECONNABORTED)
                10054 => true,  // Connection forcibly closed by remote host (WSAECONNRESET)
                10060 => true,  // Connection timed out (WSAETIMEDOUT)
                // Azure SQL transient errors
                10928 => true,  // Resource ID not available
                10929 => true,  // Server is too busy
                11001 => true,  // DNS lookup failure (may be transient)
                // Connection errors
                18456 => true,  // Login failed
                40197 => true,  // Service unavailable
                40501 => true,  // Service is busy
                40613 => true,  // Database unavailable
                _ => false
            };
        }
    }
}
