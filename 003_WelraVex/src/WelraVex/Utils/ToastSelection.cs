/*
 * Pairs a toast builder with a flag telling StampAndShowSelection to record the review prompt
 * before the toast is shown.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace WelraVex.Utils.Toasts
{
    internal sealed class ToastSelection
    {
        public ToastSelection(ToastContentBuilder builder, bool suppressesReviewPrompt = false)
        {
            Builder = builder;
            SuppressesReviewPrompt = suppressesReviewPrompt;
        }

        public ToastContentBuilder Builder { get; }
        public bool SuppressesReviewPrompt { get; }
    }
}
