/*
 * Picks which toast notification to show for an application event and handles the user's response
 * when a toast is activated. GetToastContent checks the trigger against walkthrough progress,
 * whether any database is connected, reminder timing and review timing, and returns the first
 * matching toast or null. OnToastActivated parses the arguments and user input sent back by the
 * toast. It then dispatches on the action type: it sends feedback forms, defers the walkthrough,
 * or opens version-control settings followed by an offer to commit the whole database.
 * OnObjectExplorerContextChange stores the latest connection for the walkthrough toasts and raises
 * the server-connect triggers.
 */
using System;
using System.Linq;
using WelraVex.Extensions;
using Common = WelraVex.Utils.Common;

namespace WelraVex.Utils.Toasts
{
	internal static partial class Logic
	{
		/// <summary>
		/// Argument key under which each toast builder stores its own name; OnToastActivated reads
		/// it back to tell which toast was clicked.
		/// </summary>
		public const string TOAST_NAME_ARGS_KEY = "toast_name";

		private static bool HasBeenShownInitialWelcome => Settings.CurrentSettings.HadFirstRun;
		private static bool HasConnectedAnyDatabase => VCS.ConnectionInfo.GetUrls()?.Any() == true;
		/// <summary>
		/// Held only in memory, so a deferral suppresses the welcome and database-picking toasts
		/// for the rest of this session only.
		/// </summary>
		private static bool HasRequestedWalkthroughDeferral;
		private static bool IsTimeForAReminder => ReminderToasts.IsTimeForAReminder();

		public static ToastSelection GetToastContent(TriggerEventType triggerEvent, CommitSuccessContext context = null)
		{
			// A commit trigger without its context cannot be judged, so no toast is chosen.
			if (triggerEvent == TriggerEventType.CommitSuccess && context == null)
				return null;

			bool HasFinishedWalkthrough = GetHasFinishedWalkthrough(triggerEvent, context);
			// Evaluated for every trigger, not only commits, before the switch runs.
			bool IsTimeForAReview = GetIsTimeForAReview(triggerEvent, context);

			// Arms are tried top to bottom and the first match wins, so a commit shows the
			// walkthrough toast until the walkthrough is finished and only afterwards can show the
			// survey; ManualPrompt has no arm and yields null.
			return triggerEvent switch
			{

				TriggerEventType.Startup
					when !HasBeenShownInitialWelcome && !HasConnectedAnyDatabase && !HasFinishedWalkthrough && !HasRequestedWalkthroughDeferral
					=> new(WalkthroughToasts.Welcome()),

				TriggerEventType.ServerConnectFirstTime
					when !HasConnectedAnyDatabase && !HasFinishedWalkthrough && !HasRequestedWalkthroughDeferral
					=> ToSelection(WalkthroughToasts.PickDatabase()),

				TriggerEventType.DbConnectSettingsOpen
					when !HasConnectedAnyDatabase && !HasFinishedWalkthrough
					=> new(WalkthroughToasts.ConnectToVcs()),

				TriggerEventType.CommitSuccess
					when !HasFinishedWalkthrough
					=> new(WalkthroughToasts.CommitSuccess()),

				TriggerEventType.ServerConnect
					when HasBeenShownInitialWelcome && HasConnectedAnyDatabase && HasFinishedWalkthrough
						&& IsTimeForAReminder
					=> new(ReminderToasts.GlobalCommitReminder()),

				TriggerEventType.CommitSuccess when HasFinishedWalkthrough && IsTimeForAReview
					=> new(GeneralToasts.NpsSurvey(), suppressesReviewPrompt: true),

				TriggerEventType.UserSubmittedFeedback => new(GeneralToasts.ThankYouForSendingMessage()),

				_ => null

			};
		}

		/// <summary>
		/// Returns null for a null builder instead of wrapping it, so the first-time connect arm
		/// can produce no toast.
		/// </summary>
		private static ToastSelection ToSelection(Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder builder)
		{
			if (builder == null) return null;
			return new ToastSelection(builder);
		}

		public enum TriggerEventType { Startup, ServerConnect, ServerConnectFirstTime, DbConnectSettingsOpen, CommitSuccess, UserSubmittedFeedback, ManualPrompt }

		/// <summary>
		/// For triggers other than commits, a context is built from the stored last-commit time so
		/// the same review rule applies.
		/// </summary>
		private static bool GetIsTimeForAReview(TriggerEventType triggerEvent, CommitSuccessContext context)
		{
			if (triggerEvent == TriggerEventType.CommitSuccess)
			{
				return GeneralToasts.IsTimeForAReview(context);
			}
			else
			{
				// We manifest a CommitSuccessContext out of the record so that we can also mimic usage from other trigger types, needed only to persist calls to IsTimeForAReview independent commit events
				CommitSuccessContext manifestContext = new(Settings.CurrentSettings.LastCommit);
				return GeneralToasts.IsTimeForAReview(manifestContext);
			}
		}

		/// <summary>
		/// Because this handler is async void, the outer catch is where any failure, including one
		/// after an await, is logged instead of escaping.
		/// </summary>
		public static async void OnToastActivated(Microsoft.Toolkit.Uwp.Notifications.ToastNotificationActivatedEventArgsCompat toastArgs)
		{
			try
			{
				var args = Microsoft.Toolkit.Uwp.Notifications.ToastArguments.Parse(toastArgs.Argument);
				// A missing action argument is treated as Dismiss, which matches none of the
				// branches below, so nothing happens.
				ButtonHelper.Action_Type actionType = args.Contains("vsql-action") ? args.GetEnum<ButtonHelper.Action_Type>("vsql-action") : ButtonHelper.Action_Type.Dismiss;
				// Null when the toast carried no name argument.
				var toastName = args.Where(x => x.Key == TOAST_NAME_ARGS_KEY).Select(x => x.Value).FirstOrDefault();

				Logging.ApplicationLog.Trace("ToastAction", Logging.LogPropertyFactory.Toast(toastName, actionType.ToString()));

				var inputs = toastArgs.UserInput;
				if (actionType == ButtonHelper.Action_Type.Send)
				{
					// The typed reply arrives as the "reply" user input; it is sent as a review
					// form and the thank-you toast is raised once sending finishes.
					if (inputs.TryGetValue("reply", out object msg))
					{
						var form = new Forms.ContactFormModel(
							"", args.Contains("prompt") ? args["prompt"] : "",
							Forms.Purpose.Review
							, "Walkthrough"
						)
						{ Message = msg.ToString(), Action = Forms.FormAction.Send };
						form.Send(true).ContinueWith(_ =>
						{
							Notify.ShowIfAvailable(TriggerEventType.UserSubmittedFeedback);
						}).FireAndForget();

					}
					else
						Logging.ApplicationLog.Warn("ToastWarning", "Toast send no reply found");
				}
				else if (actionType == ButtonHelper.Action_Type.Feedback)
				{
					// A rating button carries its text as the "content" argument; when the
					// sentiment argument is absent it is taken as VeryNegative.
					string feedback = args.Contains("content") ? args["content"].ToString() : null;
					if (feedback != null)
					{
						var sentiment = args.Contains("vsql-sentiment") ? args.GetEnum<ButtonHelper.Sentiment_Type>("vsql-sentiment") : ButtonHelper.Sentiment_Type.VeryNegative;
						var prompt = args.Contains("prompt") ? args["prompt"] : "";
						new Forms.ContactFormModel("", prompt, Forms.Purpose.Review, "Feedbck") { Message = feedback, Action = Forms.FormAction.Send }.Send(true).ContinueWith(_ =>
						{
							// After the form is sent, a follow-up rating dialog is shown, with the
							// sentiment passed as its integer value.
							WelraVex.Extensions.Extensions.ShowDialogWithinSsms(Forms.ContactForm.PostRating(prompt, (int)sentiment));
						}).FireAndForget();

					}
					else
						Logging.ApplicationLog.Warn("ToastWarning", "Toast send no reply found");
				}
				else if (actionType == ButtonHelper.Action_Type.DelayWalkthrough)
				{
					HasRequestedWalkthroughDeferral = true;
					// Clearing the first-run flag lets the Startup welcome toast match again on a
					// later run, while the in-memory flag keeps it hidden now.
					Settings.CurrentSettings.HadFirstRun = false;
					Settings.Save();
				}
				else if (actionType == ButtonHelper.Action_Type.OpenConnSettings)
				{
					if (inputs.TryGetValue("CSO_Database", out var db))
					{
						// The chosen database is read as an SMO URN and combined with the
						// connection last stored by OnObjectExplorerContextChange.
						var urn = new Microsoft.SqlServer.Management.Sdk.Sfc.Urn(db.ToString());
						var dbCtx = Database.DatabaseContext.Load(urn, WalkthroughToasts._latestConnection?.ConnectionString, WalkthroughToasts._latestConnection);
						// If the settings dialog reports false, the whole-database commit offer is
						// skipped.
						if (!await VCS.VersionControlSystem.ShowSettingsDialogOnUIThreadAsync(dbCtx).ConfigureAwait(false))
							return;
						await OfferCommitEntireDatabase(dbCtx);
					}
					else
						Logging.ApplicationLog.Warn("ToastWarning", "Toast CSO no database found");
				}
				else if (actionType == ButtonHelper.Action_Type.ToastClick)
				{
					// Only a click on the thank-you toast has an effect; it opens a mail link
					// through the shell.
					switch (toastName)
					{
						case nameof(GeneralToasts.ThankYouForSendingMessage):
							System.Diagnostics.Process.Start($"mailto:founder@company.example");
							break;
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex);
			}
		}

		/// <summary>
		/// Set on the first context change even when no first-time toast was shown, so the
		/// first-time trigger is only tried once per process.
		/// </summary>
		private static bool _hadFirstServerConnect;

		public static void OnObjectExplorerContextChange(Microsoft.SqlServer.Management.Common.SqlConnectionInfoWithConnection info)
		{
			WalkthroughToasts._latestConnection = info.ServerConnection;

			// we have two server connect events here, somewhat confusingly.
			bool hadFirst = false;
			// When the first-time toast reports that it was shown, the ordinary ServerConnect
			// reminder is skipped for this event.
			if (!_hadFirstServerConnect)
			{
				hadFirst = Notify.ShowIfAvailable(TriggerEventType.ServerConnectFirstTime);
				_hadFirstServerConnect = true;
			}
			if(!hadFirst)
				Notify.ShowIfAvailable(TriggerEventType.ServerConnect);
		}

		/// <summary>
		/// Asks whether to commit the newly configured database; on Yes it loads the database's
		/// objects and commits them all through the loaded version-control system.
		/// </summary>
		internal static async System.Threading.Tasks.Task OfferCommitEntireDatabase(Database.DatabaseContext dbCtx)
		{
			var result = System.Windows.Forms.MessageBox.Show(Common.SsmsWindowHandle, $"Successfully configured version control for [{dbCtx.BaseComponentName}\\{dbCtx.DatabaseName}]\n{"Commit entire database now?"}",
				"WelraVex", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1);
			Logging.ApplicationLog.Trace(result == System.Windows.Forms.DialogResult.Yes ? "CommitDBPostSetupYes" : "CommitDBPostSetupNo");
			if (result == System.Windows.Forms.DialogResult.Yes)
			{
				// Switch to primary thread so that SMO doesn't get its feelings hurt
				await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
				Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();
				var dbObjects = await Database.DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, dbCtx.ConnectionString, dbCtx);

				// An empty database gets an information message instead of an empty commit.
				if (dbObjects.Count == 0)
				{
					Common.ShowInfoMessageBox("No schema objects found in selected database");
					return;
				}

				VCS.VersionControlSystem vcs = VCS.VersionControlSystem.Load(dbCtx, true);
				// A null version-control system ends the flow without committing.
				if (vcs != null)
					await vcs.CommitAsync(dbObjects, VCS.VersionControlSystem.CommitContext_Type.Database, VCS.VersionControlSystem.CommitWorkflowMode.Commit);
			}
		}
	}
}
