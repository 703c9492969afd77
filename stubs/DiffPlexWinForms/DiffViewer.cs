// Stand-in for DiffPlex.WindowsForms.Controls.DiffViewer (from DiffPlex.Wpf, not served here, and WPF does not run under mono):
// a small WinForms control on DiffPlex core that shows the difference of OldText and NewText, inline or side by side, under headers.
using System.Drawing;
using System.Windows.Forms;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace DiffPlex.WindowsForms.Controls
{
    public class DiffViewer : UserControl
    {
        private static readonly Color InsertedBack = Color.FromArgb(221, 255, 221);
        private static readonly Color DeletedBack = Color.FromArgb(255, 221, 221);
        private static readonly Color ModifiedBack = Color.FromArgb(255, 255, 204);
        private static readonly Color ImaginaryBack = Color.FromArgb(240, 240, 240);

        private readonly SplitContainer _split;
        private readonly Label _oldHeader, _newHeader;
        private readonly RichTextBox _oldBox, _newBox;
        private string _oldText, _newText, _oldTextHeader, _newTextHeader;
        private bool _isSideBySide = true;

        public DiffViewer()
        {
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            _oldBox = NewBox(); _newBox = NewBox();
            _oldHeader = NewHeader(); _newHeader = NewHeader();
            _split.Panel1.Controls.Add(_oldBox); _split.Panel1.Controls.Add(_oldHeader);
            _split.Panel2.Controls.Add(_newBox); _split.Panel2.Controls.Add(_newHeader);
            Controls.Add(_split);
            Resize += (s, e) => { if (_split.Width > 1) _split.SplitterDistance = _split.Width / 2; };
            Render();
        }

        private static RichTextBox NewBox() => new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, BorderStyle = BorderStyle.None,
            Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = SystemColors.Window,
        };

        private static Label NewHeader() => new Label { Dock = DockStyle.Top, AutoSize = false, Height = 20, TextAlign = ContentAlignment.MiddleLeft };

        public string OldText { get => _oldText; set { _oldText = value; Render(); } }
        public string NewText { get => _newText; set { _newText = value; Render(); } }
        public string OldTextHeader { get => _oldTextHeader; set { _oldTextHeader = value; Render(); } }
        public string NewTextHeader { get => _newTextHeader; set { _newTextHeader = value; Render(); } }

        /// <summary>True: old and new text in two panes; false: one inline pane.</summary>
        public bool IsSideBySide { get => _isSideBySide; set { _isSideBySide = value; Render(); } }

        private void Render()
        {
            if (_split == null) return;
            _oldHeader.Text = _oldTextHeader ?? string.Empty;
            _newHeader.Text = _isSideBySide ? (_newTextHeader ?? string.Empty) : $"{_oldTextHeader} → {_newTextHeader}";
            _split.Panel1Collapsed = !_isSideBySide;
            if (_isSideBySide && _split.Width > 1) _split.SplitterDistance = _split.Width / 2;

            string oldText = _oldText ?? string.Empty, newText = _newText ?? string.Empty;
            if (_isSideBySide)
            {
                var model = SideBySideDiffBuilder.Diff(oldText, newText);
                Fill(_oldBox, model.OldText, false);
                Fill(_newBox, model.NewText, false);
            }
            else
            {
                Fill(_newBox, InlineDiffBuilder.Diff(oldText, newText), true);
            }
        }

        private static void Fill(RichTextBox box, DiffPaneModel pane, bool inline)
        {
            box.SuspendLayout();
            box.Clear();
            foreach (var line in pane.Lines)
            {
                string prefix = line.Type == ChangeType.Inserted ? "+ " : line.Type == ChangeType.Deleted ? "- " : "  ";
                int start = box.TextLength;
                box.AppendText((inline ? prefix : string.Empty) + (line.Text ?? string.Empty) + "\n");
                box.Select(start, box.TextLength - start);
                box.SelectionBackColor = BackFor(line.Type);
                box.SelectionColor = ForeFor(line.Type);
            }
            box.Select(0, 0);
            box.ResumeLayout();
        }

        private static Color ForeFor(ChangeType type)
        {
            switch (type)
            {
                case ChangeType.Inserted: return Color.DarkGreen;
                case ChangeType.Deleted: return Color.DarkRed;
                case ChangeType.Modified: return Color.DarkGoldenrod;
                default: return SystemColors.WindowText;
            }
        }

        private static Color BackFor(ChangeType type)
        {
            switch (type)
            {
                case ChangeType.Inserted: return InsertedBack;
                case ChangeType.Deleted: return DeletedBack;
                case ChangeType.Modified: return ModifiedBack;
                case ChangeType.Imaginary: return ImaginaryBack;
                default: return SystemColors.Window;
            }
        }
    }
}
