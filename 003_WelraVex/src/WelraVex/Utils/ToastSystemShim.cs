/*
 * Wraps access to the toast history so that systems without it log a warning instead of throwing.
 * Each public method calls an inner method inside a try and catches MissingMethodException;
 * GetLatestToast then returns null. HideToasts_Inner is marked NoInlining so the exception arises
 * at its call, inside the try.
 */
using System;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace WelraVex.Utils.Toasts
{
    internal static class Win10ToastSystemShim
    {
        public static void HideToasts()
        {
            try
            {
                HideToasts_Inner();
            }
            catch (MissingMethodException ex)
            {
                ex.Warn("toast-history-clear-missing");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void HideToasts_Inner()
        {
            ToastNotificationManagerCompat.History.Clear();
        }

        // Returns the latest toast, or null on Win7.
        public static ToastNotification? GetLatestToast()
        {
            try
            {
                return GetLatestToast_Inner();
            }
            catch (MissingMethodException ex)
            {
                ex.Warn("toast-history-get-missing");
            }
            return null;
        }
        private static ToastNotification? GetLatestToast_Inner()
        {
            // The newest toast is taken as the last history entry; an empty history gives null.
            return ToastNotificationManagerCompat.History.GetHistory().LastOrDefault();
        }
    }
}
