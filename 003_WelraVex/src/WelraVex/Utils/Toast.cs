/*
 * Shows Windows toast notifications, with a tray balloon as the fallback for update notices. Init
 * subscribes once to toast activation and to Object Explorer context changes, passing each
 * server's first connection to Logic. ShowIfAvailable asks Logic for toast content, shows it, and
 * attaches telemetry handlers to the newest toast in history. When toasts fail or nothing is
 * chosen, a manual prompt can still show the update balloon. Shutdown hides notifications,
 * unsubscribes, uninstalls the toast manager and deletes the temp images made for toasts.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Framework;
using WelraVex.Licensing;
using WelraVex.Logging;
using Windows.UI.Notifications;
using static WelraVex.Utils.Toasts.Logic;

namespace WelraVex.Utils.Toasts
{
    internal static class Notify
	{
		public const string TEMP_FILE_PREFIX = "vsqlt_";
		private static NotifyIcon _icon;
		private static bool _init = false;
		/// <summary>
		/// Server names already passed to Logic this session; they are compared case-sensitively
		/// and never cleared.
		/// </summary>
		private static HashSet<string> _alreadySeenThisServer = [];
		private static readonly List<string> _tempFiles = [];

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init()
		{
			// Guards against subscribing twice, which would handle every activation and context
			// change twice.
			if (_init)
			{
				return;
			}

			ToastNotificationManagerCompat.OnActivated += Logic.OnToastActivated;
			CommandManager.ObjectExplorerCurrentContextChange += (object sender, EventArgs e) =>
			{
				try
				{
					SqlConnectionInfoWithConnection connInfo = null;
					if (sender is Microsoft.SqlServer.Management.IContextProvider contextProvider)
					{
						// Don't just be obnoxious about this, do this once per server session.
						if (contextProvider.CurrentContext.ContainsKey("ssms:ConnectionInfo"))
						{
							connInfo = contextProvider.CurrentContext["ssms:ConnectionInfo"] as SqlConnectionInfoWithConnection;
						}
					}
					else if (sender.GetType().GetInterface("Microsoft.SqlServer.Management.IContextProvider") != null)
					{
						// The sender implements an interface with that name that is not the
						// referenced type, so its CurrentContext property is read by reflection.
						var currentContextValue = sender.GetType().GetProperty("CurrentContext")?.GetValue(sender);
						if (currentContextValue is IDictionary<string, object> currentContext
						    && currentContext.ContainsKey("ssms:ConnectionInfo"))
						{
							connInfo = currentContext["ssms:ConnectionInfo"] as SqlConnectionInfoWithConnection;
							if (connInfo == null)
							{
								ExceptionHandler.Warn(new InvalidOperationException(
										$"Unexpected ConnectionInfo type in ObjectExplorerCurrentContextChange: {currentContext["ssms:ConnectionInfo"]?.GetType().FullName}"),
									"Notify.ObjectExplorerCurrentContextChange");
							}
						}
					}
					else
					{
						ExceptionHandler.Warn(new InvalidOperationException(
								$"Unexpected sender type in ObjectExplorerCurrentContextChange: {sender.GetType().FullName}"),
							"Notify.ObjectExplorerCurrentContextChange");
					}


					// Only the first context change for each server name reaches Logic; later ones
					// return early.
					if (connInfo != null)
					{
						if (_alreadySeenThisServer.Contains(connInfo.ServerName))
						{
							return;
						}
						else
						{
							_alreadySeenThisServer.Add(connInfo.ServerName);
							Logic.OnObjectExplorerContextChange(connInfo);
						}
					}
				}
				catch (Exception ex)
				{
					ex.LogSilently("Notify.Init");
				}
			};

			_init = true;
		}
		public static void Shutdown()
		{
			try
			{
				HideToasts();
				ToastNotificationManagerCompat.OnActivated -= Logic.OnToastActivated;
				ToastNotificationManagerCompat.Uninstall();
				CleanUpTempFiles();
			}
			catch (Exception ex)
			{
				ex.LogSilently("Notify.Shutdown");
			}
		}

		public static string CreateTempImageFrom(System.Drawing.Bitmap image)
		{
			// The GUID keeps names unique, and the prefix marks the files as this tool's.
			var fileName = Path.Combine(Path.GetTempPath(), $"{TEMP_FILE_PREFIX}{Guid.NewGuid()}.tmp");
			image.Save(fileName);
			// Recorded so Shutdown can delete the file; it is deleted nowhere else.
			_tempFiles.Add(fileName);
			return fileName;
		}
		private static void CleanUpTempFiles()
		{
			foreach (var file in _tempFiles)
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// Show Toast if it's available on this system.
		/// </summary>
		/// <returns>true if the message was shown.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool ShowIfAvailable(Logic.TriggerEventType context, CommitSuccessContext? commitSuccessContext = null)
		{
			try
			{
				var selection = Logic.GetToastContent(context, commitSuccessContext);
				if (selection == null)
				{
					// With no toast content selected, a manual prompt still falls back to the
					// update balloon.
					if (context == Logic.TriggerEventType.ManualPrompt && ShowIfUpdate())
					{
						return true;
					}
					return false;
				}

                // Clears earlier toasts and any balloon icon first, so only the new notification
                // is visible.
                HideToasts();

                var toast = StampAndShowSelection(selection, selectedToast => selectedToast.Show());

                // The launch arguments must carry toast_name. Without it this throws, which the
                // general catch below handles before moving on to the fallback.
                string toastName = Microsoft.Toolkit.Uwp.Notifications.ToastArguments.Parse(toast.Content?.Launch ?? "")
                    .FirstOrDefault(x => x.Key == "toast_name").Value
                    ?? throw new InvalidOperationException($"Toast is missing a name");

                ApplicationLog.Trace("ToastOpen", LogPropertyFactory.Toast(toastName));

                // The toast just shown is taken to be the newest history entry. If there is none,
                // the telemetry handlers are skipped but true is still returned.
                ToastNotification? latestToast = Win10ToastSystemShim.GetLatestToast();
				if (latestToast != null)
				{
					latestToast.Activated += (ToastNotification _, object o) =>
					{
						try
						{
							// Activations are classified in this order: a "dismiss" argument, then
							// arguments starting with "http", then a snoozeTime input, and
							// otherwise a plain click.
							if (o is ToastActivatedEventArgs args)
							{
								if (args.Arguments == "dismiss")
								{
									ApplicationLog.Trace("ToastDismiss", LogPropertyFactory.Toast(toastName, args.Arguments));
								}
								else if (args.Arguments.StartsWith("http"))
								{
									ApplicationLog.Trace("ToastClick", LogPropertyFactory.Toast(toastName, "url", args.Arguments));
								}
								else
								{
									if (args.UserInput?.Any(x => x.Key == "snoozeTime") == true)
									{
										ApplicationLog.Trace("ToastSnooze", LogPropertyFactory.Toast(toastName, args.UserInput["snoozeTime"].ToString()));
									}
									else
									{
										ApplicationLog.Trace("ToastClick", LogPropertyFactory.Toast(toastName, args.Arguments));
									}
								}
							}
						}
						catch (Exception ex)
						{
							ex.LogSilently("Notify.Activated");
						}
					};
					latestToast.Dismissed += (ToastNotification _, ToastDismissedEventArgs args) =>
					{
						try
						{
							ApplicationLog.Trace("ToastDismiss", LogPropertyFactory.Toast(toastName, args.Reason.ToString()));
						}
						catch (Exception ex)
						{
							ex.LogSilently("Notify.Dismissed");
						}
					};
					latestToast.Failed += (ToastNotification _, ToastFailedEventArgs args) =>
					{
						args.ErrorCode.LogSilently("Notify.Failed");
					};
				}
				return true;
			}
			// You don't see anything on Windows 8.x etc because this gets thrown.
			catch (TypeLoadException ex)
			{
				ex.Warn("toast_noshow", Common.GetOsDescription());
			}
			catch (PlatformNotSupportedException ex)
			{
				ex.Warn("toast_noshow", Common.GetOsDescription());
			}
			catch (Exception ex)
			{
				ex.LogSilently("Notify.ShowIfAvailable");
			}

			// Reached after any caught exception above; on a manual prompt the update balloon is
			// the fallback.
			try
			{
				// Windows 7 etc.
				if (context == Logic.TriggerEventType.ManualPrompt && ShowIfUpdate())
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				ex.LogSilently("Notify.ShowIfAvailable_2");
			}
			return false;
		}

        /// <summary>Builds the selected toast, stamps review-prompt suppression, and hands it to showToast.</summary>
        internal static ToastContentBuilder StampAndShowSelection(ToastSelection selection, Action<ToastContentBuilder> showToast)
        {
            var builder = selection.Builder;
            if (selection.SuppressesReviewPrompt)
            {
                // Recorded before showToast runs, so it stands even if showing the toast fails.
                Settings.RecordReviewPrompt();
            }
            showToast(builder);
            return builder;
        }

        private static bool ShowIfUpdate(bool isRetry = false)
		{
			try
			{
				if (UpdateCheck.UpdateStatus != UpdateCheck.UpdateStatus_Type.Available)
				{
					if (!isRetry)
					{
						// On the first call, a missing update starts a check that retries once
						// with isRetry set, so there are at most two attempts. The caller gets
						// false at once, even if the retry later shows the balloon.
						UpdateCheck.CheckForNewUpdate(true).ContinueWith(_ => ShowIfUpdate(true)).FireAndForget("Notify.ShowIfUpdate");
					}
					return false;
				}

				// Replaces _icon each time; HideToasts disposes the current one.
				_icon = new NotifyIcon
				{
					Icon = Properties.Resources.welravex,
					Text = "An update to WelraVex is available"
				};
				_icon.BalloonTipClicked += (sender, e) => ClickedUpdate("ToastClick");
				_icon.Click += (sender, e) => ClickedUpdate("IconClick");
				_icon.DoubleClick += (sender, e) => ClickedUpdate("IconDoubleClick");

				_icon.Visible = true;
				// The balloon stays up for 5000 ms. Clicks on the balloon and single or double
				// clicks on the icon all go through ClickedUpdate, which opens the download page
				// and hides the icon.
				_icon.ShowBalloonTip(5000, "An update to WelraVex is available", "Click to see what's new", ToolTipIcon.Info);

				ApplicationLog.Trace("UpdateNotify", "Toast");
				return true;
			}
			catch (Exception ex)
			{
				ex.LogSilently("Notify.ShowIfUpdate");
			}
			return false;
		}

		public static void HideToasts()
		{
			// The icon's image is disposed separately, before the NotifyIcon itself.
			_icon?.Icon?.Dispose();
			_icon?.Dispose();
			Win10ToastSystemShim.HideToasts();
		}
		private static void ClickedUpdate(string source)
		{
			ApplicationLog.Trace("UpdateInteraction", source);
			Process.Start(RenewalPayloadBuilder.BuildDownloadUrl(Common.UpdateDownloadUrl, "update-notification", "download-update"));
			HideToasts();
		}
	}
}
