// Stand-in for the WinRT toast types (Windows.UI.Notifications, Windows.Foundation), which need the Windows SDK contracts.
// A ToastNotification here is one toast window shown by the Microsoft.Toolkit.Uwp.Notifications stand-in; it raises
// Activated, Dismissed and Failed as that window is clicked, closed or fails to show.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
	/// <summary>The user's input on a toast: input id → value.</summary>
	public sealed class ValueSet : Dictionary<string, object>
	{
	}
}

namespace Windows.UI.Notifications
{
	using Windows.Foundation;
	using Windows.Foundation.Collections;

	public enum ToastDismissalReason
	{
		UserCanceled,
		ApplicationHidden,
		TimedOut
	}

	public sealed class ToastActivatedEventArgs
	{
		internal ToastActivatedEventArgs(string arguments, ValueSet userInput)
		{
			Arguments = arguments;
			UserInput = userInput;
		}

		public string Arguments { get; }
		public ValueSet UserInput { get; }
	}

	public sealed class ToastDismissedEventArgs
	{
		internal ToastDismissedEventArgs(ToastDismissalReason reason)
		{
			Reason = reason;
		}

		public ToastDismissalReason Reason { get; }
	}

	public sealed class ToastFailedEventArgs
	{
		internal ToastFailedEventArgs(Exception errorCode)
		{
			ErrorCode = errorCode;
		}

		public Exception ErrorCode { get; }
	}

	public sealed class ToastNotification
	{
		internal ToastNotification()
		{
		}

		public event TypedEventHandler<ToastNotification, object> Activated;
		public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
		public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

		/// <summary>The window showing this toast (set by the toolkit stand-in).</summary>
		internal object Window { get; set; }

		internal void RaiseActivated(string arguments, ValueSet userInput) => Activated?.Invoke(this, new ToastActivatedEventArgs(arguments, userInput));

		internal void RaiseDismissed(ToastDismissalReason reason) => Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));

		internal void RaiseFailed(Exception error) => Failed?.Invoke(this, new ToastFailedEventArgs(error));
	}
}
