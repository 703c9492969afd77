/*
 * Builds the buttons used by the app's toast notifications. Most of them carry an Action_Type
 * argument under ACTION_KEY that tags the button with its action. Feedback buttons also carry the
 * caption, as "content", and a sentiment name under SENTIMENT_KEY. Several buttons add a "prompt"
 * argument with the question the user answered. BrowserButton adds no action argument and opens a
 * tracking-tagged URI through protocol activation instead. DismissButton uses the toolkit's system
 * dismiss button.
 */
using System;
using Microsoft.Toolkit.Uwp.Notifications;
using WelraVex.Extensions;

namespace WelraVex.Utils.Toasts
{
    internal static class ButtonHelper
    {
        /// <summary>
        /// Argument key for the Sentiment_Type name attached by FeedbackButton.
        /// </summary>
        public const string SENTIMENT_KEY = "vsql-sentiment";
        /// <summary>
        /// Argument key for the Action_Type each action button carries.
        /// </summary>
        public const string ACTION_KEY = "vsql-action";
        public enum Action_Type
        {
            None,
            ToastClick,
            Send,
            Feedback,
            OpenConnSettings,
            DelayWalkthrough,
            Dismiss
        }

        /// <summary>
        /// A five-point scale used by the rating buttons. FeedbackButton stores the enum name, for
        /// example "VeryPositive".
        /// </summary>
        public enum Sentiment_Type
        {
            None,
            VeryNegative,
            Negative,
            Neutral,
            Positive,
            VeryPositive
        }

        public static ToastButtonDismiss DismissButton(string content = null)
        {
            // With null content, the parameterless constructor is used, so the system's default
            // dismiss caption appears.
            return content != null ? new ToastButtonDismiss(content) : new ToastButtonDismiss();
        }

        public static ToastButton DelayWalkthroughButton()
        {
            return new ToastButton().AddArgument(ACTION_KEY, Action_Type.DelayWalkthrough).SetDelayButtonText();
        }

        /// <summary>
        /// The caption and the prompt argument are set to the same text, so the prompt records
        /// exactly what the user clicked.
        /// </summary>
        private static ToastButton SetDelayButtonText(this ToastButton button)
        {
            var text = "I'm busy right now";
            button.SetContent(text);
            button.AddArgument("prompt", text);
            return button;
        }

        public static ToastButton BrowserButton(string content, string actionName, Uri uri)
        {
            // Clicking opens the URI with tracking labelled "Toast" and actionName. No action
            // argument is added.
            return new ToastButton().SetProtocolActivation(uri.AppendGaTracking("Toast", actionName)).SetContent(content);
        }
        public static ToastButton SendButton(string content = "Send", string prompt = null, bool inline = false, string inputControlId = null)
        {
            var button = new ToastButton().AddArgument(ACTION_KEY, Action_Type.Send).SetContent(content);
            // Inline mode binds the button to a text box. A missing inputControlId throws
            // ArgumentNullException while the button is being built.
            if (inline)
                button = button.SetTextBoxId(inputControlId ?? throw new ArgumentNullException(nameof(inputControlId)));
            if (prompt != null)
                button = button.AddArgument("prompt", prompt);
            return button;
        }

        public static ToastButton FeedbackButton(string content, string prompt = null, Sentiment_Type? sentiment = null)
        {
            var button = new ToastButton().AddArgument(ACTION_KEY, Action_Type.Feedback).SetContent(content)
                .AddArgument("content", content);
            if (prompt != null)
            { 
                button = button.AddArgument("prompt", prompt);
            }
            if (sentiment != null)
            {
                // ToString on the nullable gives the enum name, for example "Negative".
                button = button.AddArgument(SENTIMENT_KEY, sentiment.ToString());
            }

            return button;
        }

        public static ToastButton ConnectButton(string content = "Connect", string prompt = null,  bool inline = false, string inputControlId = null)
        {
            // Same shape as SendButton, but tagged with OpenConnSettings.
            var button = new ToastButton().AddArgument(ACTION_KEY, Action_Type.OpenConnSettings).SetContent(content);
            if (inline)
                button = button.SetTextBoxId(inputControlId ?? throw new ArgumentNullException(nameof(inputControlId)));
            if (prompt != null)
                button = button.AddArgument("prompt", prompt);
            return button;
        }
    }
}
