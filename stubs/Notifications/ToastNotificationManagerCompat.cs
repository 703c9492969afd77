// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows Community Toolkit toasts), which needs the Windows SDK contracts.
// ToastNotificationManagerCompat shows toasts as small WinForms windows, keeps the ones on screen as its history, and
// raises OnActivated (on a background thread, as Windows does) with the clicked button's arguments and the user's input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
	public sealed class ToastNotificationActivatedEventArgsCompat
	{
		internal ToastNotificationActivatedEventArgsCompat(string argument, ValueSet userInput)
		{
			Argument = argument;
			UserInput = userInput;
		}

		/// <summary>The arguments of what was clicked (see <see cref="ToastArguments.Parse"/>).</summary>
		public string Argument { get; }

		/// <summary>The user's input on the toast: input id → selected item id.</summary>
		public ValueSet UserInput { get; }
	}

	public sealed class ToastNotificationHistoryCompat
	{
		private readonly List<ToastNotification> _shown = new List<ToastNotification>();

		internal ToastNotificationHistoryCompat()
		{
		}

		/// <summary>The toasts still on screen, oldest first.</summary>
		public IReadOnlyList<ToastNotification> GetHistory()
		{
			lock (_shown)
				return _shown.ToList();
		}

		/// <summary>Takes every toast off the screen.</summary>
		public void Clear()
		{
			foreach (var toast in GetHistory())
				ToastNotificationManagerCompat.Hide(toast, ToastDismissalReason.ApplicationHidden);
		}

		internal void Add(ToastNotification toast)
		{
			lock (_shown)
				_shown.Add(toast);
		}

		internal bool Remove(ToastNotification toast)
		{
			lock (_shown)
				return _shown.Remove(toast);
		}
	}

	public static class ToastNotificationManagerCompat
	{
		private static SynchronizationContext _ownUiThread;
		private static readonly object _ownUiThreadLock = new object();

		/// <summary>Raised when the toast or one of its buttons is clicked (not for protocol or dismiss buttons).</summary>
		public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;

		public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

		/// <summary>Takes the toasts off the screen; there is nothing registered to remove besides.</summary>
		public static void Uninstall()
		{
			History.Clear();
		}

		internal static ToastNotification Show(ToastContentBuilder builder)
		{
			var toast = new ToastNotification();
			History.Add(toast);
			RunOnUiThread(() =>
			{
				try
				{
					var window = new ToastWindow(builder, toast);
					toast.Window = window;
					window.Show();
				}
				catch (Exception ex)
				{
					History.Remove(toast);
					toast.RaiseFailed(ex);
				}
			});
			return toast;
		}

		/// <summary>Closes the toast's window; raises Dismissed with <paramref name="reason"/> when given.</summary>
		internal static void Hide(ToastNotification toast, ToastDismissalReason? reason)
		{
			if (!History.Remove(toast))
				return;
			if (toast.Window is ToastWindow window)
				window.CloseQuietly();
			if (reason != null)
				RunInBackground(() => toast.RaiseDismissed(reason.Value));
		}

		/// <summary>A button or the body was clicked: the toast goes away and the app hears of it.</summary>
		internal static void Activate(ToastNotification toast, string arguments, ValueSet userInput, bool raiseOnActivated)
		{
			Hide(toast, null);
			RunInBackground(() =>
			{
				toast.RaiseActivated(arguments, userInput);
				if (raiseOnActivated)
					OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(arguments, userInput));
			});
		}

		internal static void Snooze(ToastContentBuilder builder, TimeSpan delay)
		{
			Task.Delay(delay).ContinueWith(_ => Show(builder));
		}

		private static void RunInBackground(Action action)
		{
			Task.Run(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Toast handler failed: " + ex);
				}
			});
		}

		/// <summary>On the calling thread if it runs WinForms, else on the app's open window's thread, else on a thread of the toasts' own.</summary>
		private static void RunOnUiThread(Action action)
		{
			if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
			{
				action();
				return;
			}
			Form open = null;
			try
			{
				open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed && !(f is ToastWindow));
			}
			catch (InvalidOperationException)
			{
				// the list changed while we looked
			}
			if (open != null)
			{
				try
				{
					open.BeginInvoke(action);
					return;
				}
				catch (InvalidOperationException)
				{
					// closed meanwhile: use our own thread
				}
			}
			OwnUiThread().Post(_ => action(), null);
		}

		private static SynchronizationContext OwnUiThread()
		{
			lock (_ownUiThreadLock)
			{
				if (_ownUiThread != null)
					return _ownUiThread;
				using (var ready = new ManualResetEventSlim())
				{
					var thread = new Thread(() =>
					{
						using (var anchor = new Control())
						{
							anchor.CreateControl();
							_ownUiThread = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
							ready.Set();
							Application.Run();
						}
					})
					{ IsBackground = true, Name = "Toasts" };
					thread.SetApartmentState(ApartmentState.STA);
					thread.Start();
					ready.Wait();
				}
				return _ownUiThread;
			}
		}
	}
}
