/*
 * Two input controls that show a grey hint while empty, each by a different route. The text box
 * lets the native control paint, then draws the hint over it on every WM_PAINT. It invalidates
 * itself whenever the text, focus or a hint setting changes, so that pass runs again, and it can
 * host a clear button docked inside it. The combo box instead keeps a child label over its edit
 * area, and resets that label's size, font and visibility on every text, focus, size or enabled
 * change.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /// <summary>
    /// A TextBox that shows a grey hint (<see cref="Placeholder"/>) while it is empty,
    /// and optionally a small button that clears the text.
    /// </summary>
    public class PlaceholderTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;

        private string _placeholder = string.Empty;
        private Color _placeholderColor = SystemColors.GrayText;
        private bool _showPlaceholderWhileFocused = true;
        private bool _showClearButton;
        private Button _clearButton;

        [DefaultValue("")]
        public string Placeholder
        {
            get { return _placeholder; }
            // Null becomes empty, which hides the hint; Invalidate makes the change show at once.
            set { _placeholder = value ?? string.Empty; Invalidate(); }
        }

        public Color PlaceholderColor
        {
            get { return _placeholderColor; }
            set { _placeholderColor = value; Invalidate(); }
        }

        [DefaultValue(true)]
        public bool ShowPlaceholderWhileFocused
        {
            get { return _showPlaceholderWhileFocused; }
            set { _showPlaceholderWhileFocused = value; Invalidate(); }
        }

        [DefaultValue(false)]
        public bool ShowClearButton
        {
            get { return _showClearButton; }
            set
            {
                _showClearButton = value;
                // The button is made once, when the option is first turned on. Turning the option
                // off later only hides it, through UpdateClearButton.
                if (value && _clearButton == null)
                {
                    _clearButton = new Button
                    {
                        Text = "\u00D7",
                        Dock = DockStyle.Right,
                        Width = 18,
                        FlatStyle = FlatStyle.Flat,
                        TabStop = false,
                        Cursor = Cursors.Default,
                        Visible = false,
                    };
                    _clearButton.FlatAppearance.BorderSize = 0;
                    // Clear empties the text, and the resulting TextChanged hides the button
                    // again. Focus goes back to the box so typing can go on.
                    _clearButton.Click += (s, e) =>
                    {
                        Clear();
                        Focus();
                    };
                    Controls.Add(_clearButton);
                }
                UpdateClearButton();
            }
        }

        /// <summary>
        /// For example, an empty focused box with hint "Search" shows the hint only while
        /// ShowPlaceholderWhileFocused is true.
        /// </summary>
        private bool IsPlaceholderShown =>
            TextLength == 0 && !string.IsNullOrEmpty(_placeholder) && (!Focused || _showPlaceholderWhileFocused);

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdateClearButton();
            Invalidate();
        }

        /// <summary>
        /// Whether the hint shows depends on Focused, so each focus change forces a repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        private void UpdateClearButton()
        {
            if (_clearButton != null)
                _clearButton.Visible = _showClearButton && TextLength > 0;
        }

        /// <summary>
        /// The native text box paints itself without going through OnPaint. So the hint is drawn
        /// straight onto the window after the base handler has painted.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && IsPlaceholderShown && IsHandleCreated)
            {
                using (var g = Graphics.FromHwnd(Handle))
                {
                    var flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
                    // A single-line box centres the hint vertically, and a multi-line one keeps it
                    // at the top. EndEllipsis cuts off a hint that is too long for the box.
                    if (!Multiline)
                        flags |= TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
                    var bounds = ClientRectangle;
                    bounds.Offset(1, Multiline ? 1 : 0);
                    TextRenderer.DrawText(g, _placeholder, Font, bounds, _placeholderColor, flags);
                }
            }
        }
    }

    /// <summary>
    /// A ComboBox that shows a grey hint (<see cref="Placeholder"/>) while its text is empty.
    /// </summary>
    /// <remarks>
    /// The hint is a label laid over the edit area (the combo's edit box is a child window that painting on the combo would not reach).
    /// </remarks>
    public class PlaceholderComboBox : ComboBox
    {
        private readonly Label _placeholderLabel;
        private bool _entered;

        public PlaceholderComboBox()
        {
            _placeholderLabel = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.GrayText,
                BackColor = SystemColors.Window,
                Visible = false,
            };
            // The label covers the edit area and would take the click, so it passes focus on to
            // the combo.
            _placeholderLabel.Click += (s, e) => Focus();
            Controls.Add(_placeholderLabel);
        }

        [DefaultValue("")]
        public string Placeholder
        {
            get { return _placeholderLabel.Text; }
            set { _placeholderLabel.Text = value ?? string.Empty; UpdatePlaceholder(); }
        }

        public Color PlaceholderColor
        {
            get { return _placeholderLabel.ForeColor; }
            set { _placeholderLabel.ForeColor = value; }
        }

        // Mono draws its edit box as a child control that covers ours and paints over any overlay: there the hint is not shown.
        private static readonly bool IsMonoComboBox =
            typeof(ComboBox).GetField("textbox_ctrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null;

        private void UpdatePlaceholder()
        {
            if (IsMonoComboBox)
                return;
            _placeholderLabel.Font = Font;
            // The label is inset 3 pixels on each side and narrowed by a scroll bar's width to
            // stay off the drop-down button. For example, a 200×21 client area with a 17-pixel
            // scroll bar width gives bounds 3,3,177,15. Math.Max keeps a very small combo at zero
            // size rather than negative.
            _placeholderLabel.SetBounds(3, 3,
                Math.Max(0, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6), Math.Max(0, ClientSize.Height - 6));
            // Unlike the text box, the hint hides as soon as focus enters the combo, and it stays
            // hidden while the combo is disabled.
            _placeholderLabel.Visible = Enabled && string.IsNullOrEmpty(Text) && !_entered
                && !string.IsNullOrEmpty(_placeholderLabel.Text);
            // Raised above the edit child so the label is not drawn behind it.
            if (_placeholderLabel.Visible)
                _placeholderLabel.BringToFront();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdatePlaceholder();
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            _entered = true;
            UpdatePlaceholder();
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            _entered = false;
            UpdatePlaceholder();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdatePlaceholder();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            UpdatePlaceholder();
        }
    }
}
