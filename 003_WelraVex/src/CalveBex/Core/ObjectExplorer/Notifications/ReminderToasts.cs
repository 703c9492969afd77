/*
 * Decides when a commit reminder is due and builds the reminder toast. The due rule compares the
 * time since the last commit and since the last reminder against a threshold taken from the
 * reminder-frequency setting. GlobalCommitReminder returns a trial-extension offer instead of the
 * reminder when the license state calls for one. Whichever toast it builds, it records that a
 * reminder was shown. The plain reminder carries snooze choices and one of two images chosen at
 * random, with the chosen variant tagged in the toast arguments.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Linq;

namespace WelraVex.Utils.Toasts
{
	internal static class ReminderToasts
	{
		const string HEADER_ID = "vsql_reminder";

		/// <summary>
		/// Due only when a commit is on record and is older than the threshold, and no reminder
		/// exists or the last one is also older. For example, with Weekly, a commit 10 days ago and
		/// a reminder 3 days ago gives false, and a reminder 8 days ago gives true. Never yields
		/// TimeSpan.MaxValue, which no span exceeds, so it never reminds.
		/// </summary>
		public static bool IsTimeForAReminder()
		{
			if (SinceLastCommit is { } commitTime && commitTime > Threshold
				&& (SinceLastReminder is not { } reminderTime || reminderTime > Threshold))
				return true;
			return false;
		}

		private static TimeSpan? SinceLastReminder
		{
			get
			{
				if (Settings.CurrentSettings.LastCommitReminder is { } last)
				{
					return DateTimeOffset.Now - last;
				}
				return null;
			}
		}

		static TimeSpan? SinceLastCommit
		{
			get
			{
				if (Settings.CurrentSettings.LastCommit is { } last)
				{
					return DateTimeOffset.Now - Settings.CurrentSettings.LastCommit;
				}
				return null;
			}
		}

		/// <summary>
		/// Any frequency value not listed falls back to MaxValue, which turns reminders off.
		/// </summary>
		private static TimeSpan Threshold
		{
			get
			{
				return Settings.CurrentSettings.CommitReminderFrequency switch
				{
					Settings.ReminderFrequency_Type.Never => TimeSpan.MaxValue,
					Settings.ReminderFrequency_Type.Daily => TimeSpan.FromDays(1),
					Settings.ReminderFrequency_Type.Weekly => TimeSpan.FromDays(7),
					Settings.ReminderFrequency_Type.Monthly => TimeSpan.FromDays(30),
					Settings.ReminderFrequency_Type.Automatically => GetAutoThreshold(),
					_ => TimeSpan.MaxValue
				};
			}
		}

		private static TimeSpan GetAutoThreshold()
		{
			return TimeSpan.FromDays(4);
		}

		/// <summary>
		/// Header names are prefixed with the class name, for example
		/// "ReminderToasts.GlobalCommitReminder".
		/// </summary>
		static ToastArguments GetHeaderArgs(string name)
		{
			return new ToastArguments
			{
				{ "name", $"{nameof(ReminderToasts)}.{name}" }
			};
		}

		/// <summary>
		/// Uses the same "toast_name" key as TOAST_NAME_ARGS_KEY so activation can identify the
		/// toast.
		/// </summary>
		static ToastContentBuilder GetToastBase(string name)
		{
			return new ToastContentBuilder()
				.SetToastScenario(ToastScenario.Reminder)
				.AddArgument("toast_name", name);
		}

		public static ToastContentBuilder GlobalCommitReminder()
		{
			ToastContentBuilder InTrialExtended()
			{
				return
					GetToastBase(nameof(InTrialExtended))
						.AddHeader("vsql_reminder", "Need more time with WelraVex? ⏳", GetHeaderArgs(nameof(InTrialExtended)))
						.AddText("Looks like your trial is about to expire 😱")
						.AddText("Click \"yes\" below for a free extension! 😀")
						.AddButton(ButtonHelper.BrowserButton("Yes please!", nameof(InTrialExtended), new Uri("https://www.product.example/trial/")))
						.AddButton(ButtonHelper.DismissButton("No thanks..."))
					;
			}

			ToastContentBuilder PostTrialExtended()
			{
				return
					GetToastBase(nameof(PostTrialExtended))
						.AddHeader("vsql_reminder", "Need more time with WelraVex? ⏳", GetHeaderArgs(nameof(PostTrialExtended)))
						.AddText("Looks like your trial has run out 😢")
						.AddText("Click \"yes\" below for a free extension! 😀")
						.AddButton(ButtonHelper.BrowserButton("Yes please!", nameof(PostTrialExtended), new Uri("https://www.product.example/trial/")))
						.AddButton(ButtonHelper.DismissButton("No thanks..."))
					;
			}

			try
			{
				// An active automatic trial that ends sooner than the threshold gets the extension
				// offer; with Weekly, a trial ending in 3 days qualifies.
				if (Licensing.LicenseModel.Instance.IsActiveTrial)
				{
					if (Licensing.LicenseModel.Instance.TrialInfo?.Type == Licensing.TrialType.Auto
						&& Licensing.LicenseModel.Instance.TrialInfo.EndDate - DateTime.Now < Threshold)
					{
						return InTrialExtended();
					}
				}
				if (Licensing.LicenseModel.Instance.IsExpiredTrial && !Licensing.LicenseModel.Instance.IsActivelyUsingFree)
				{
					// An expired automatic trial qualifies when no reminder exists, when it
					// expired fewer whole days ago than the last reminder (2 days against 5
					// qualifies), or by the random draw.
					if (Licensing.LicenseModel.Instance.TrialInfo?.Type == Licensing.TrialType.Auto &&
						   (SinceLastReminder == null || (DateTime.Now - Licensing.LicenseModel.Instance.TrialInfo.EndDate).Days < SinceLastReminder.Value.Days ||
							new Random().Next(4) == 0)) // one in four chance of occurrence if multiple days
					{
						return PostTrialExtended();
					}
				}

				// The snooze button is bound to the "snoozeTime" selection box, which defaults to
				// 15 minutes.
				var tcb = GetToastBase(nameof(GlobalCommitReminder))
							.AddAttributionText($"A friendly reminder from WelraVex (disable in settings)")
							.AddToastInput(new ToastSelectionBox("snoozeTime")
							{ DefaultSelectionBoxItemId = "15", Items = { new ToastSelectionBoxItem("5", "5 minutes"), new ToastSelectionBoxItem("15", "15 minutes"), new ToastSelectionBoxItem("30", "30 minutes"), new ToastSelectionBoxItem("60", "1 hour") } })
							.AddButton(new ToastButtonSnooze() { SelectionBoxId = "snoozeTime" })
							.AddButton(ButtonHelper.DismissButton())
							.AddHeader(HEADER_ID, "Have you saved your work lately?", GetHeaderArgs(nameof(GlobalCommitReminder)))
				;
				return
					AddReminderImage(tcb
						.AddText("Take a moment to tuck your database changes safely away in version control.")
						.AddText("In the object explorer panel, right-click on a database and click \"Commit Entire Database\"")
					)
				;
			}
			finally
			{
				// Runs in finally, so a reminder is recorded whichever toast is returned, and even
				// if building one throws.
				Settings.RecordReminder();
			}
		}

		/// <summary>
		/// Each image is written to a temporary file and referenced by URI; the chosen variant is
		/// also stored as the "Experiment" argument.
		/// </summary>
		private static ToastContentBuilder AddReminderImage(this ToastContentBuilder toast)
		{
			string AnnotatedCommitEntireDBPath()
			{
				return Notify.CreateTempImageFrom(Properties.Resources.commit_entire_annotated);
			}
			string CommitEntireDBPath()
			{
				return Notify.CreateTempImageFrom(Properties.Resources.commit_entire);
			}
			if (new Random().Next(2) == 0) // a / b test image to see if it helps users
				return toast.RecordExperiment("REM_Control").AddInlineImage(new Uri(CommitEntireDBPath()));
			else
				return toast.RecordExperiment("REM_Annotated").AddInlineImage(new Uri(AnnotatedCommitEntireDBPath()));
		}

		private static ToastContentBuilder RecordExperiment(this ToastContentBuilder tcb, string name)
		{
			return tcb.AddArgument("Experiment", name);
		}
	}
}
