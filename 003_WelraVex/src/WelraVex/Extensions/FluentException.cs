using System;

namespace WelraVex.Extensions
{
    internal static class FluentException
    {
        /// <summary>Runs <paramref name="body"/>; if it throws, logs the exception silently and returns <paramref name="fallback"/>.</summary>
        public static T? CatchAll<T>(Func<T> body, T fallback)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogSilently(ex, "FluentException.CatchAll");
                return fallback;
            }
        }
    }
}
