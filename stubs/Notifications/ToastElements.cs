// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows Community Toolkit toasts), which needs the Windows SDK contracts.
// The parts of a toast the add-in builds: buttons, selection boxes, adaptive text groups, scenario.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
	public interface IToastButton
	{
	}

	public interface IToastInput
	{
	}

	public interface IToastBindingGenericChild
	{
	}

	public interface IAdaptiveSubgroupChild
	{
	}

	public enum ToastScenario
	{
		Default,
		Alarm,
		Reminder,
		IncomingCall
	}

	/// <summary>A button that activates the app with its arguments, or opens a URI (protocol activation).</summary>
	public sealed class ToastButton : IToastButton
	{
		internal ToastArguments Arguments { get; } = new ToastArguments();
		internal string Content { get; private set; }
		internal Uri ProtocolUri { get; private set; }
		internal string TextBoxId { get; private set; }

		public ToastButton AddArgument(string key, string value)
		{
			Arguments.Add(key, value);
			return this;
		}

		public ToastButton AddArgument(string key, Enum value) => AddArgument(key, value?.ToString());

		public ToastButton SetContent(string content)
		{
			Content = content;
			return this;
		}

		public ToastButton SetProtocolActivation(Uri protocol)
		{
			ProtocolUri = protocol;
			return this;
		}

		/// <summary>Places the button next to the text box with this id.</summary>
		public ToastButton SetTextBoxId(string textBoxId)
		{
			TextBoxId = textBoxId;
			return this;
		}
	}

	/// <summary>A button that just closes the toast.</summary>
	public sealed class ToastButtonDismiss : IToastButton
	{
		public ToastButtonDismiss() : this("Dismiss")
		{
		}

		public ToastButtonDismiss(string customContent)
		{
			CustomContent = customContent;
		}

		public string CustomContent { get; }
	}

	/// <summary>A button that closes the toast and shows it again after the time picked in the selection box <see cref="SelectionBoxId"/>.</summary>
	public sealed class ToastButtonSnooze : IToastButton
	{
		public ToastButtonSnooze() : this("Snooze")
		{
		}

		public ToastButtonSnooze(string customContent)
		{
			CustomContent = customContent;
		}

		public string CustomContent { get; }

		public string SelectionBoxId { get; set; }
	}

	public sealed class ToastSelectionBox : IToastInput
	{
		public ToastSelectionBox(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public string Title { get; set; }
		public string DefaultSelectionBoxItemId { get; set; }
		public IList<ToastSelectionBoxItem> Items { get; } = new List<ToastSelectionBoxItem>();
	}

	public sealed class ToastSelectionBoxItem
	{
		public ToastSelectionBoxItem(string id, string content)
		{
			Id = id;
			Content = content;
		}

		public string Id { get; }
		public string Content { get; }

		public override string ToString() => Content;
	}

	public enum AdaptiveTextStyle
	{
		Default,
		Caption,
		Body,
		Base,
		Subtitle,
		Title,
		Subheader,
		Header
	}

	public enum AdaptiveTextAlign
	{
		Default,
		Auto,
		Left,
		Center,
		Right
	}

	public sealed class AdaptiveText : IAdaptiveSubgroupChild
	{
		public string Text { get; set; }
		public AdaptiveTextStyle HintStyle { get; set; }
		public AdaptiveTextAlign HintAlign { get; set; }
		public bool? HintWrap { get; set; }
		public int? HintMaxLines { get; set; }
	}

	public sealed class AdaptiveSubgroup
	{
		public IList<IAdaptiveSubgroupChild> Children { get; } = new List<IAdaptiveSubgroupChild>();
	}

	public sealed class AdaptiveGroup : IToastBindingGenericChild
	{
		public IList<AdaptiveSubgroup> Children { get; } = new List<AdaptiveSubgroup>();
	}
}
