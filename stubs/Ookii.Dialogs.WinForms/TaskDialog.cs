// Stand-in for Ookii.Dialogs.WinForms (not served here): TaskDialog, TaskDialogButton, InputDialog and
// VistaFolderBrowserDialog as small WinForms dialogs with only the members WelraVex calls.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public enum ButtonType { Custom, Ok, Yes, No, Cancel, Retry, Close }

    public enum TaskDialogIcon { Custom, Warning, Error, Information, Shield }

    public enum TaskDialogButtonStyle { Standard, CommandLinks, CommandLinksNoIcon }

    public class TaskDialogItemClickedEventArgs : CancelEventArgs
    {
        public TaskDialogItemClickedEventArgs(TaskDialogButton item) { Item = item; }
        public TaskDialogButton Item { get; }
    }

    public class HyperlinkClickedEventArgs : EventArgs
    {
        public HyperlinkClickedEventArgs(string href) { Href = href; }
        public string Href { get; }
    }

    public class ExpandButtonClickedEventArgs : EventArgs
    {
        public ExpandButtonClickedEventArgs(bool expanded) { Expanded = expanded; }
        public bool Expanded { get; }
    }

    public class TimerEventArgs : EventArgs
    {
        public TimerEventArgs(int tickCount) { TickCount = tickCount; }
        public int TickCount { get; }
    }

    public class TaskDialogButton
    {
        public TaskDialogButton() { }
        public TaskDialogButton(ButtonType type) { ButtonType = type; }
        public TaskDialogButton(string text) { Text = text; }

        public ButtonType ButtonType { get; set; } = ButtonType.Custom;
        public string Text { get; set; }
        public string CommandLinkNote { get; set; }
        public bool Default { get; set; }

        internal string Caption => !string.IsNullOrEmpty(Text) ? Text : ButtonType.ToString();
    }

    /// <summary>A WinForms window showing the instruction, content, footer, expandable details and one button per entry.</summary>
    public class TaskDialog : Component
    {
        public static bool OSSupportsTaskDialogs => true;

        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get => _content; set { _content = value; if (_contentLabel != null) Invoke(() => _contentLabel.Text = value); } }
        private string _content;
        public string Footer { get; set; }
        public TaskDialogIcon FooterIcon { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogButtonStyle ButtonStyle { get; set; }
        public bool EnableHyperlinks { get; set; }
        public bool RaiseTimerEvent { get; set; }
        public bool ExpandFooterArea { get; set; }
        public bool ExpandedByDefault { get; set; }
        public string ExpandedInformation { get; set; }
        public string ExpandedControlText { get; set; }
        public string CollapsedControlText { get; set; }
        public object Tag { get; set; }

        public event EventHandler<TaskDialogItemClickedEventArgs> ButtonClicked;
        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;
        public event EventHandler HelpRequested;
        public event EventHandler<ExpandButtonClickedEventArgs> ExpandButtonClicked;
        public event EventHandler<TimerEventArgs> Timer;

        private Form _form;
        private Label _contentLabel;
        private FlowLayoutPanel _buttonPanel;

        private void Invoke(Action a)
        {
            if (_form != null && _form.IsHandleCreated && _form.InvokeRequired) _form.BeginInvoke(a); else a();
        }

        public TaskDialogButton ShowDialog() => ShowDialog(null);

        public TaskDialogButton ShowDialog(IWin32Window owner)
        {
            TaskDialogButton clicked = null;
            using (_form = new Form { Text = WindowTitle ?? "", StartPosition = FormStartPosition.CenterParent, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, KeyPreview = true })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
                if (!string.IsNullOrEmpty(MainInstruction))
                    layout.Controls.Add(new Label { Text = MainInstruction, AutoSize = true, MaximumSize = new Size(600, 0), Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f) });
                _contentLabel = new Label { Text = Content ?? "", AutoSize = true, MaximumSize = new Size(600, 0) };
                layout.Controls.Add(_contentLabel);

                _buttonPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, FlowDirection = ButtonStyle == TaskDialogButtonStyle.Standard ? FlowDirection.LeftToRight : FlowDirection.TopDown };
                layout.Controls.Add(_buttonPanel);
                AddButtons(b => clicked = b);

                if (!string.IsNullOrEmpty(ExpandedInformation))
                {
                    var details = new TextBox { Multiline = true, ReadOnly = true, Text = ExpandedInformation, Width = 580, Height = 100, ScrollBars = ScrollBars.Vertical, Visible = ExpandedByDefault };
                    var toggle = new LinkLabel { AutoSize = true, Text = (ExpandedByDefault ? ExpandedControlText : CollapsedControlText) ?? "Details" };
                    toggle.LinkClicked += (s, e) =>
                    {
                        details.Visible = !details.Visible;
                        toggle.Text = (details.Visible ? ExpandedControlText : CollapsedControlText) ?? "Details";
                        ExpandButtonClicked?.Invoke(this, new ExpandButtonClickedEventArgs(details.Visible));
                    };
                    layout.Controls.Add(toggle);
                    layout.Controls.Add(details);
                }
                if (!string.IsNullOrEmpty(Footer))
                    layout.Controls.Add(MakeLinkLabel(Footer));

                _form.Controls.Add(layout);
                _form.KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) HelpRequested?.Invoke(this, EventArgs.Empty); };

                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                int ticks = 0;
                timer.Tick += (s, e) =>
                {
                    if (!RaiseTimerEvent) return;
                    ticks += timer.Interval;
                    Timer?.Invoke(this, new TimerEventArgs(ticks));
                    if (_buttonPanel.Controls.Count != Buttons.Count) AddButtons(b => clicked = b);
                };
                timer.Start();
                _form.ShowDialog(owner);
                timer.Dispose();
                _contentLabel = null;
            }
            _form = null;
            return clicked ?? Buttons.FirstOrDefault(b => b.ButtonType == ButtonType.Cancel) ?? new TaskDialogButton(ButtonType.Cancel);
        }

        private void AddButtons(Action<TaskDialogButton> setClicked)
        {
            foreach (var b in Buttons.Skip(_buttonPanel.Controls.Count).ToList())
            {
                var btn = new Button { Text = b.Caption + (string.IsNullOrEmpty(b.CommandLinkNote) ? "" : Environment.NewLine + b.CommandLinkNote), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(80, 0), Tag = b };
                btn.Click += (s, e) =>
                {
                    var args = new TaskDialogItemClickedEventArgs(b);
                    ButtonClicked?.Invoke(this, args);
                    if (args.Cancel) return;
                    setClicked(b);
                    _form.Close();
                };
                _buttonPanel.Controls.Add(btn);
                if (b.Default) _form.AcceptButton = btn;
                if (b.ButtonType == ButtonType.Cancel) _form.CancelButton = btn;
            }
        }

        // Footer text may hold <a href="...">text</a> links: shown as a LinkLabel raising HyperlinkClicked.
        private LinkLabel MakeLinkLabel(string html)
        {
            var label = new LinkLabel { AutoSize = true, MaximumSize = new Size(600, 0) };
            var text = "";
            var rest = html;
            var links = new System.Collections.Generic.List<(int start, int length, string href)>();
            var rx = new System.Text.RegularExpressions.Regex("<a href=\"([^\"]*)\">(.*?)</a>");
            int pos = 0;
            foreach (System.Text.RegularExpressions.Match m in rx.Matches(html))
            {
                text += html.Substring(pos, m.Index - pos);
                if (EnableHyperlinks) links.Add((text.Length, m.Groups[2].Value.Length, m.Groups[1].Value));
                text += m.Groups[2].Value;
                pos = m.Index + m.Length;
            }
            text += html.Substring(pos);
            label.Text = text;
            label.Links.Clear();
            foreach (var l in links) label.Links.Add(l.start, l.length, l.href);
            label.LinkClicked += (s, e) => HyperlinkClicked?.Invoke(this, new HyperlinkClickedEventArgs((string)e.Link.LinkData));
            return label;
        }
    }

    /// <summary>Asks for one line of text.</summary>
    public class InputDialog : Component
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string Input { get; set; }

        public DialogResult ShowDialog() => ShowDialog(null);

        public DialogResult ShowDialog(IWin32Window owner)
        {
            using (var form = new Form { Text = WindowTitle ?? "", StartPosition = FormStartPosition.CenterParent, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
                layout.Controls.Add(new Label { Text = MainInstruction ?? "", AutoSize = true });
                if (!string.IsNullOrEmpty(Content)) layout.Controls.Add(new Label { Text = Content, AutoSize = true });
                var box = new TextBox { Text = Input ?? "", Width = 360 };
                layout.Controls.Add(box);
                var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                var result = form.ShowDialog(owner);
                if (result == DialogResult.OK) Input = box.Text;
                return result;
            }
        }
    }

    /// <summary>Folder picker: hands on to WinForms' FolderBrowserDialog.</summary>
    public class VistaFolderBrowserDialog : CommonDialog
    {
        public string SelectedPath { get; set; }
        public string Description { get; set; }

        public override void Reset() { SelectedPath = null; Description = null; }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            using (var fbd = new FolderBrowserDialog { SelectedPath = SelectedPath ?? "", Description = Description ?? "" })
            {
                if (fbd.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = fbd.SelectedPath;
                return true;
            }
        }
    }
}
