using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Forms;

namespace WelraVex.Extensions
{
	/// <summary>Dark theme for the add-in's forms, menus and colours, as chosen in the global settings (Automatic follows the system colours).</summary>
	public static class DarkExtension
	{
		private static readonly Color DarkBack = Color.FromArgb(37, 37, 38);
		private static readonly Color DarkControl = Color.FromArgb(51, 51, 55);
		private static readonly Color DarkText = Color.FromArgb(241, 241, 241);

		/// <summary>Whether the dark theme is in force.</summary>
		public static bool IsDark
		{
			get
			{
				switch (Settings.CurrentSettings.Theme)
				{
					case Settings.Theme_Type.Dark:
						return true;
					case Settings.Theme_Type.Light:
						return false;
					default:
						return SystemColors.Window.GetBrightness() < 0.5f;
				}
			}
		}

		/// <summary>Themes the form and all its controls.</summary>
		public static void ApplyTheme(this Form form)
		{
			if (!IsDark)
				return;
			ApplyTheme((Control)form);
		}

		private static void ApplyTheme(Control control)
		{
			switch (control)
			{
				case TextBoxBase _:
				case ListView _:
				case ListBox _:
				case ComboBox _:
				case TreeView _:
					control.BackColor = DarkControl;
					control.ForeColor = DarkText;
					break;
				case DataGridView grid:
					grid.BackgroundColor = DarkBack;
					grid.DefaultCellStyle.BackColor = DarkControl;
					grid.DefaultCellStyle.ForeColor = DarkText;
					grid.ColumnHeadersDefaultCellStyle.BackColor = DarkBack;
					grid.ColumnHeadersDefaultCellStyle.ForeColor = DarkText;
					grid.EnableHeadersVisualStyles = false;
					break;
				case Button button:
					button.FlatStyle = FlatStyle.Flat;
					button.BackColor = DarkControl;
					button.ForeColor = DarkText;
					break;
				case LinkLabel link:
					link.LinkColor = Color.FromArgb(86, 156, 214);
					link.ForeColor = DarkText;
					break;
				case ToolStrip strip:
					strip.BackColor = DarkBack;
					strip.ForeColor = DarkText;
					strip.Items.Cast<ToolStripItem>().ToArray().ApplyMenuTheme();
					break;
				default:
					control.BackColor = DarkBack;
					control.ForeColor = DarkText;
					break;
			}
			if (control.ContextMenuStrip != null)
				ApplyTheme(control.ContextMenuStrip);
			foreach (Control child in control.Controls)
				ApplyTheme(child);
		}

		/// <summary>A text colour readable on the theme's background (lightened in the dark theme).</summary>
		public static Color ApplyTheme(this Color color)
		{
			if (!IsDark || color.GetBrightness() >= 0.6f)
				return IsDark && color.ToArgb() == Color.Black.ToArgb() ? DarkText : color;
			// Move the colour halfway to white, keeping its hue.
			return Color.FromArgb(color.A, (color.R + 255) / 2, (color.G + 255) / 2, (color.B + 255) / 2);
		}

		/// <summary>Themes context-menu items (and their sub-items); returns the same items.</summary>
		public static ToolStripItem[] ApplyMenuTheme(this ToolStripItem[] items)
		{
			if (!IsDark || items == null)
				return items;
			foreach (var item in items)
			{
				item.BackColor = DarkBack;
				item.ForeColor = DarkText;
				if (item is ToolStripDropDownItem dropDown && dropDown.DropDownItems.Count > 0)
				{
					dropDown.DropDown.BackColor = DarkBack;
					dropDown.DropDownItems.Cast<ToolStripItem>().ToArray().ApplyMenuTheme();
				}
			}
			return items;
		}

		private class PresetDropDownState
		{
			public string TextBeforeDropDown;
		}

		/// <summary>When the arguments combo drops down: offers the presets (and the default arguments) by name.</summary>
		public static void ComboBoxDropDownHandler(this ComboBox comboBox, IEnumerable<TextPreset> presets, string defaultArgs)
		{
			if (comboBox.DataSource != null) // a data-bound combo already lists its presets
				return;
			comboBox.Tag = new PresetDropDownState { TextBeforeDropDown = comboBox.Text };
			comboBox.Items.Clear();
			if (!string.IsNullOrEmpty(defaultArgs))
				comboBox.Items.Add(new TextPreset { Name = "Default", Args = defaultArgs });
			foreach (var preset in presets ?? Enumerable.Empty<TextPreset>())
				comboBox.Items.Add(preset);
		}

		/// <summary>When the arguments combo closes: puts the chosen preset's arguments in the box (or restores the text it had), and empties the list.</summary>
		public static void ComboBoxDropDownClosedHandler(this ComboBox comboBox)
		{
			if (comboBox.DataSource != null)
				return;
			var text = comboBox.SelectedItem is TextPreset preset
				? preset.Args
				: (comboBox.Tag as PresetDropDownState)?.TextBeforeDropDown ?? comboBox.Text;
			void Restore()
			{
				comboBox.Items.Clear();
				comboBox.Text = text;
				comboBox.SelectionStart = comboBox.Text.Length;
			}
			// The combo sets its text from the selected item after this event; set ours after that.
			if (comboBox.IsHandleCreated)
				comboBox.BeginInvoke((Action)Restore);
			else
				Restore();
		}
	}

	public static class ScrollBarExtensions
	{
		public enum Position
		{
			Vertical,
			Horizontal
		}

		/// <summary>Whether the control shows the given scroll bar.</summary>
		public static bool IsScrollbarVisible(this Control control, Position position)
		{
			switch (control)
			{
				case ListView listView:
					if (position == Position.Vertical)
					{
						if (listView.Items.Count == 0)
							return false;
						var itemHeight = listView.GetItemRect(0).Height;
						var headerHeight = listView.View == View.Details ? listView.GetItemRect(0).Top : 0;
						return headerHeight + itemHeight * listView.Items.Count > listView.ClientSize.Height;
					}
					return listView.Columns.Cast<ColumnHeader>().Sum(c => c.Width) > listView.ClientSize.Width;
				case ScrollableControl scrollable:
					return position == Position.Vertical ? scrollable.VerticalScroll.Visible : scrollable.HorizontalScroll.Visible;
				default:
					return false;
			}
		}
	}

	public static class TextBoxExtensions
	{
		/// <summary>Selects all of the text box's text on Ctrl+A (multi-line text boxes don't by themselves).</summary>
		public static void SelectAllOnCtrlA(this TextBoxBase textBox, KeyEventArgs e)
		{
			if (e.Control && e.KeyCode == Keys.A)
			{
				textBox.SelectAll();
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
		}
	}
}
