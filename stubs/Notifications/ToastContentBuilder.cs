// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows Community Toolkit toasts), which needs the Windows SDK contracts.
// ToastContentBuilder collects what the add-in puts on a toast; Show() hands it to ToastNotificationManagerCompat,
// which shows it in a small WinForms window (ToastWindow).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
	/// <summary>The built toast: <see cref="Launch"/> holds the arguments given when the toast body is clicked.</summary>
	public sealed class ToastContent
	{
		public string Launch { get; set; }
		public ToastScenario Scenario { get; set; }
	}

	public sealed class ToastContentBuilder
	{
		internal ToastArguments Arguments { get; } = new ToastArguments();
		internal (string Id, string Title, ToastArguments Arguments)? Header { get; private set; }
		internal List<string> Texts { get; } = new List<string>();
		internal string Attribution { get; private set; }
		internal List<Uri> InlineImages { get; } = new List<Uri>();
		internal List<IToastBindingGenericChild> VisualChildren { get; } = new List<IToastBindingGenericChild>();
		internal List<IToastInput> Inputs { get; } = new List<IToastInput>();
		internal List<IToastButton> Buttons { get; } = new List<IToastButton>();
		internal ToastScenario Scenario { get; private set; } = ToastScenario.Default;

		public ToastContent Content => new ToastContent { Launch = Arguments.ToString(), Scenario = Scenario };

		/// <summary>Adds a key/value to the arguments given when the toast or one of its (non-protocol) buttons is clicked.</summary>
		public ToastContentBuilder AddArgument(string key, string value)
		{
			Arguments.Add(key, value);
			return this;
		}

		public ToastContentBuilder AddText(string text, int? hintMaxLines = null)
		{
			Texts.Add(text);
			return this;
		}

		public ToastContentBuilder AddHeader(string id, string title, ToastArguments arguments)
		{
			Header = (id, title, arguments);
			return this;
		}

		public ToastContentBuilder AddAttributionText(string text)
		{
			Attribution = text;
			return this;
		}

		public ToastContentBuilder AddInlineImage(Uri uri)
		{
			InlineImages.Add(uri);
			return this;
		}

		public ToastContentBuilder AddVisualChild(IToastBindingGenericChild child)
		{
			VisualChildren.Add(child);
			return this;
		}

		public ToastContentBuilder AddToastInput(IToastInput input)
		{
			Inputs.Add(input);
			return this;
		}

		public ToastContentBuilder AddComboBox(string id, string title, string defaultSelectionBoxItemId, params (string comboBoxItemId, string comboBoxItemContent)[] choices)
		{
			var box = new ToastSelectionBox(id) { Title = title, DefaultSelectionBoxItemId = defaultSelectionBoxItemId };
			foreach (var (itemId, content) in choices)
				box.Items.Add(new ToastSelectionBoxItem(itemId, content));
			return AddToastInput(box);
		}

		public ToastContentBuilder AddButton(IToastButton button)
		{
			Buttons.Add(button);
			return this;
		}

		public ToastContentBuilder SetToastScenario(ToastScenario scenario)
		{
			Scenario = scenario;
			return this;
		}

		/// <summary>Shows the toast (in a small window at the bottom right of the screen).</summary>
		public void Show()
		{
			ToastNotificationManagerCompat.Show(this);
		}

		/// <summary>The arguments a click on <paramref name="button"/> gives: its own, plus the toast's for keys it lacks.</summary>
		internal string ArgumentsFor(ToastButton button) => button.Arguments.MergedWith(Arguments).ToString();
	}
}
