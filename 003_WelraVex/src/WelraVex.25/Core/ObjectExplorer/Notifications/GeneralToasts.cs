/*
 * Builds the general toasts, namely a thank-you message and a one-question rating survey. It also
 * holds the rule for when a commit may lead to the survey. That rule depends on how long ago the
 * previous commit was, as carried in the commit context, and on when a review was last recorded in
 * settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Toolkit.Uwp.Notifications;

namespace WelraVex.Utils.Toasts
{
	internal static class GeneralToasts
	{
		private static ToastContentBuilder GetToastBase(string name, bool stayOnScreen = false)
		{
			// Toasts that should stay on screen use the Reminder scenario; others use the default.
			var toast = stayOnScreen ? new ToastContentBuilder().SetToastScenario(ToastScenario.Reminder) : new ToastContentBuilder();
			return toast.AddArgument("toast_name", name);
		}

		private static ToastArguments GetHeaderArgs(string name)
		{
			return new ToastArguments
			{
				{ "name", $"{nameof(GeneralToasts)}.{name}" }
			};
		}

		public static ToastContentBuilder ThankYouForSendingMessage()
		{
			var tcb = GetToastBase(nameof(ThankYouForSendingMessage))
				.AddText("Thank you!", hintMaxLines: 1)
				.AddText($"Please feel free to write me anytime: founder@company.example")
				.AddText($"-- Alex Sample, Founder");
			return tcb;
		}

		internal static ToastContentBuilder NpsSurvey()
		{
			// One of three prompts is picked at random on each call.
			string GetRatingPrompt()
			{
				var r = new Random();
				var prompts = new List<string> { "How satisfied are you with WelraVex?", "How likely are you to recommend WelraVex to others, if asked?", "How would you rate WelraVex?" };
				return prompts[r.Next(prompts.Count)];
			}
			var prompt = GetRatingPrompt();
			// All five rating buttons receive the same prompt along with their own sentiment.
			var tcb = GetToastBase(nameof(NpsSurvey), true)
				.AddHeader("vsql", "Quick question", GetHeaderArgs(nameof(NpsSurvey)))
				.AddText(prompt, hintMaxLines: 1)
				.AddButton(ButtonHelper.FeedbackButton("1 - 😡", prompt, ButtonHelper.Sentiment_Type.VeryNegative))
				.AddButton(ButtonHelper.FeedbackButton("2", prompt, ButtonHelper.Sentiment_Type.Negative))
				.AddButton(ButtonHelper.FeedbackButton("3", prompt, ButtonHelper.Sentiment_Type.Neutral))
				.AddButton(ButtonHelper.FeedbackButton("4", prompt, ButtonHelper.Sentiment_Type.Positive))
				.AddButton(ButtonHelper.FeedbackButton("5 - 😁", prompt, ButtonHelper.Sentiment_Type.VeryPositive))
			;

			return tcb;
		}

		/// <summary>
		/// True when the previous commit is between 8 hours and 60 days old and no review is on
		/// record or the last one is over 90 days old. A commit 2 days earlier with a review 100
		/// days ago gives true, and a commit 3 hours earlier gives false. A null context gives
		/// false.
		/// </summary>
		public static bool IsTimeForAReview(CommitSuccessContext context = null)
		{
			if (SinceLastCommit(context) is { } sincePrevCommit && sincePrevCommit < TimeSpan.FromDays(60) && sincePrevCommit > TimeSpan.FromHours(8)
				&& (SinceLastReview is null || SinceLastReview > TimeSpan.FromDays(90)))
				return true;
			return false;
		}

		/// <summary>
		/// Returns the amount of time since the user has seen the REVQ Toast
		/// </summary>
		private static TimeSpan? SinceLastReview
		{
			get
			{
				if (Settings.CurrentSettings.LastReview is { } last)
				{
					return DateTimeOffset.Now - last;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the amount of time since the user has committed in `context` or null if there's no record of a previous commit.
		/// </summary>
		private static TimeSpan? SinceLastCommit(CommitSuccessContext context)
		{
			// Null for a null context or a context with no earlier commit, which makes
			// IsTimeForAReview return false.
			if (context?.PreviousLastCommit != null)
				return DateTimeOffset.Now - context.PreviousLastCommit.Value;
			else
				return null;
		}
	}
}
