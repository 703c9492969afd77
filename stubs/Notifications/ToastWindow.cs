// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows Community Toolkit toasts), which needs the Windows SDK contracts.
// ToastWindow: the small always-on-top window at the bottom right of the screen that shows one toast's header, texts,
// image, selection boxes and buttons. A click activates with that button's arguments; closing it dismisses the toast.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
	internal sealed class ToastWindow : Form
	{
		private const int ContentWidth = 360;
		private static readonly TimeSpan DefaultSnooze = TimeSpan.FromMinutes(9);
		private static readonly TimeSpan ShortDuration = TimeSpan.FromSeconds(7);

		private readonly ToastContentBuilder _builder;
		private readonly ToastNotification _toast;
		private readonly FlowLayoutPanel _panel;
		private readonly System.Collections.Generic.Dictionary<string, ComboBox> _inputs = new System.Collections.Generic.Dictionary<string, ComboBox>();
		private bool _closedByCode;

		public ToastWindow(ToastContentBuilder builder, ToastNotification toast)
		{
			_builder = builder;
			_toast = toast;

			// The header only sets the window title here. Windows instead groups toasts under the
			// header, and a click on the header activates with the header's arguments, which this
			// window never uses.
			Text = builder.Header?.Title ?? "Notification";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
			TopMost = true;
			StartPosition = FormStartPosition.Manual;
			MaximizeBox = false;
			MinimizeBox = false;

			_panel = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown,
				WrapContents = false,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(10),
				Location = new Point(0, 0)
			};
			_panel.Click += (s, e) => ActivateBody();

			bool first = true;
			foreach (var text in builder.Texts)
			{
				AddLabel(text, first ? FontStyle.Bold : FontStyle.Regular);
				first = false;
			}
			foreach (var uri in builder.InlineImages)
				AddImage(uri);
			// Only AdaptiveText inside an AdaptiveGroup is drawn, and only the Subheader style
			// changes its look (bold). Other visual children and the alignment, wrap and max-lines
			// hints are ignored, while the Windows renderer applies them.
			foreach (var group in builder.VisualChildren.OfType<AdaptiveGroup>())
				foreach (var subgroup in group.Children)
					foreach (var text in subgroup.Children.OfType<AdaptiveText>())
						AddLabel(text.Text, text.HintStyle == AdaptiveTextStyle.Subheader ? FontStyle.Bold : FontStyle.Regular);
			foreach (var box in builder.Inputs.OfType<ToastSelectionBox>())
				AddSelectionBox(box);
			if (builder.Attribution != null)
				AddLabel(builder.Attribution, FontStyle.Italic).ForeColor = SystemColors.GrayText;

			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(ContentWidth, 0) };
			foreach (var button in builder.Buttons)
				buttons.Controls.Add(MakeButton(button));
			_panel.Controls.Add(buttons);

			Controls.Add(_panel);
			ClientSize = _panel.PreferredSize;
			var area = Screen.PrimaryScreen.WorkingArea;
			Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);

			// Only Reminder toasts stay open here. Alarm and IncomingCall toasts also close after
			// seven seconds, while Windows keeps those on screen until the user acts on them.
			if (builder.Scenario != ToastScenario.Reminder)
			{
				var timer = new Timer { Interval = (int)ShortDuration.TotalMilliseconds };
				timer.Tick += (s, e) =>
				{
					timer.Stop();
					ToastNotificationManagerCompat.Hide(_toast, ToastDismissalReason.TimedOut);
				};
				timer.Start();
				FormClosed += (s, e) => timer.Dispose();
			}
		}

		/// <summary>Closes the window without reporting a dismissal (the caller reports what happened).</summary>
		internal void CloseQuietly()
		{
			void close()
			{
				if (_closedByCode || IsDisposed)
					return;
				_closedByCode = true;
				Close();
			}
			if (_closedByCode || IsDisposed)
				return;
			if (InvokeRequired)
				BeginInvoke((Action)close);
			else
				close();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			if (!_closedByCode)
			{
				_closedByCode = true;
				ToastNotificationManagerCompat.Hide(_toast, ToastDismissalReason.UserCanceled);
			}
		}

		private Label AddLabel(string text, FontStyle style)
		{
			var label = new Label
			{
				Text = text,
				AutoSize = true,
				MaximumSize = new Size(ContentWidth, 0),
				Font = new Font(Font, style),
				UseMnemonic = false
			};
			label.Click += (s, e) => ActivateBody();
			_panel.Controls.Add(label);
			return label;
		}

		private void AddImage(Uri uri)
		{
			try
			{
				// read into memory so the temporary file stays free to delete
				var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(uri.IsFile ? uri.LocalPath : uri.OriginalString)));
				var picture = new PictureBox
				{
					Image = image,
					SizeMode = PictureBoxSizeMode.Zoom,
					Size = new Size(ContentWidth, Math.Min(200, image.Height * ContentWidth / Math.Max(1, image.Width)))
				};
				picture.Click += (s, e) => ActivateBody();
				_panel.Controls.Add(picture);
			}
			catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
			{
				// Windows shows the toast without an image it can't load
			}
		}

		private void AddSelectionBox(ToastSelectionBox box)
		{
			if (box.Title != null)
				AddLabel(box.Title, FontStyle.Regular);
			var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = ContentWidth };
			foreach (var item in box.Items)
				combo.Items.Add(item);
			combo.SelectedItem = box.Items.FirstOrDefault(i => i.Id == box.DefaultSelectionBoxItemId) ?? box.Items.FirstOrDefault();
			_inputs[box.Id] = combo;
			_panel.Controls.Add(combo);
		}

		private Button MakeButton(IToastButton button)
		{
			var control = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, UseMnemonic = false };
			switch (button)
			{
				case ToastButton b:
					control.Text = b.Content;
					control.Click += (s, e) =>
					{
						if (b.ProtocolUri != null)
						{
							OpenUri(b.ProtocolUri);
							ToastNotificationManagerCompat.Activate(_toast, b.ProtocolUri.ToString(), UserInput(), false);
						}
						else
						{
							ToastNotificationManagerCompat.Activate(_toast, _builder.ArgumentsFor(b), UserInput(), true);
						}
					};
					break;
				case ToastButtonDismiss d:
					control.Text = d.CustomContent;
					control.Click += (s, e) => ToastNotificationManagerCompat.Activate(_toast, "dismiss", UserInput(), false);
					break;
				case ToastButtonSnooze z:
					control.Text = z.CustomContent;
					control.Click += (s, e) =>
					{
						var input = UserInput();
						var delay = z.SelectionBoxId != null && input.TryGetValue(z.SelectionBoxId, out var minutes) && double.TryParse(minutes?.ToString(), out var m)
							? TimeSpan.FromMinutes(m)
							: DefaultSnooze;
						ToastNotificationManagerCompat.Activate(_toast, "snooze", input, false);
						ToastNotificationManagerCompat.Snooze(_builder, delay);
					};
					break;
			}
			return control;
		}

		private void ActivateBody()
		{
			ToastNotificationManagerCompat.Activate(_toast, _builder.Content.Launch, UserInput(), true);
		}

		private ValueSet UserInput()
		{
			var input = new ValueSet();
			foreach (var pair in _inputs)
				input[pair.Key] = (pair.Value.SelectedItem as ToastSelectionBoxItem)?.Id;
			return input;
		}

		private static void OpenUri(Uri uri)
		{
			try
			{
				Process.Start(uri.ToString());
			}
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
			{
				Trace.WriteLine($"Could not open {uri}: {ex.Message}");
			}
		}
	}
}
