/*
 * Shows an operation's progress as a two-column list of log lines, lets the user cancel through
 * the token handed out by the constructor, and can close itself after a countdown. Producers call
 * LogMessage, which only enqueues; a 10 ms UI timer, started on Shown, drains the queue into the
 * list, wrapping each message to the column's pixel width and rewriting earlier rows that share
 * the same Id. Done must be called when the work ends: it turns a Complete result into an error or
 * warning result if such lines were already rendered, sets the list background, enables OK in
 * place of Cancel, and runs the auto-close countdown. Any click on the form, list, countdown label
 * or Cancel button stops that countdown.
 */
using System.Collections.Concurrent;
using System.Threading;
using WelraVex.Extensions;
using WelraVex.Logging;

namespace WelraVex.Forms
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Windows.Forms.VisualStyles;

    public class CommitProgressForm : Form
    {
        /// <summary>
        /// Its token is handed to the caller through the constructor's out parameter; the Cancel
        /// button and a failed construction both cancel it.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();
        private readonly Notification _notification;
        /// <summary>
        /// Set only when a rendered log has that type; Done reads these flags to report a Complete
        /// result as an error or warning instead.
        /// </summary>
        private bool _hasWarnings;
        private bool _hasErrors;

        /// <summary>
        /// Set by AbortAutoclose and checked before each second of the countdown in Done.
        /// </summary>
        private bool abortAutoclose;
        /// <summary>
        /// Ensures the message column is narrowed by the scrollbar width at most once.
        /// </summary>
        private bool _verticalScrollBarAppeared;
        /// <summary>
        /// Filled by LogMessage and emptied only by tmrFlush_Tick on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<ProgressLog> _logsToRender = new();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView lsvProgress;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ColumnHeader colOperation;
        private System.Windows.Forms.ColumnHeader colMessage;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label lblAutoclose;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Timer tmrFlush;
        private System.Windows.Forms.LinkLabel lnkReview;

        /// <summary>
        /// When true, the form never auto-closes, whatever the settings say.
        /// </summary>
        public bool PreventAutoClose { get; set; }

        /// <summary>
        /// Controls are built and themed before the token is handed out; if any step throws, the
        /// error is logged and the source is cancelled as if Cancel had been pressed.
        /// </summary>
        public CommitProgressForm(string title, out CancellationToken cancellationToken)
        {
            try
            {
                _notification = new Notification(this);
                InitializeComponent();
                this.ApplyTheme();

                _notification.NotifyOfEvents();

                cancellationToken = cancellation.Token;

                this.Text = title;

                lsvProgress.DoubleBuffered(true);
                // Redraws every row once the user finishes resizing, since rows were wrapped at
                // the old width.
                this.ResizeEnd += (_, _) => ForceItemRedraw();
            }
#pragma warning disable CS0168
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.ctor");
                btnCancel_Click(null, null);
            }
#pragma warning restore CS0168
        }

        private void CommitProgressForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // Logs queued before the form is shown wait in the queue until this timer starts.
                ResizeListviewColumnHeaders(allColumns: true);
                tmrFlush.Start();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm_Shown");
            }
        }

        private void ResizeListviewColumnHeaders(bool allColumns)
        {
            if (allColumns)
            {
                // Sizes the first column to the widest MessageType name in the list font plus 10%,
                // rounded up; a widest name of 65 px gives 71.5, so 72.
                lsvProgress.Columns[0].Width = (int)Math.Ceiling(Enum.GetNames(typeof(MessageType)).Max(x => TextRenderer.MeasureText(x, lsvProgress.Font).Width) * 1.1);
            }

            // A width of -2 makes the last column fill the remaining width of the list.
            lsvProgress.Columns[1].Width = -2;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                cancellation.Cancel();
                ApplicationLog.Trace("ProgressDialogCancel");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.btnCancel_Click");
            }
        }

        /// <summary>
        /// Queues the final log, then completes using its type.
        /// </summary>
        internal async Task Done(ProgressLog finalLog)
        {
            LogMessage(finalLog);
            await Done(finalLog.Type);
        }
        internal async Task Done(MessageType finalLogType)
        {
            // Errors win over warnings; the recursive call carries type Error or Warning, so these
            // Complete branches are not taken again.
            if (finalLogType == MessageType.Complete && _hasErrors)
            {
                await Done(ProgressLog.Error("Operation completed with error(s). See above for more information."));
                return;
            }
            if (finalLogType == MessageType.Complete && _hasWarnings)
            {
                await Done(ProgressLog.Warn("Operation completed with warning(s). See above for more information."));
                return;
            }


            DisplayBackground(finalLogType, lsvProgress);

            btnOK.Enabled = true;
            // Escape now triggers OK, since Cancel is disabled from here on.
            this.CancelButton = btnOK;
            btnCancel.Enabled = false;

            // The label first reads 3, then the loop shows 3, 2, 1 for one second each, so the
            // form closes about three seconds later unless a click sets abortAutoclose.
            if (this.IsAutocloseEnabledFor(finalLogType) && abortAutoclose == false)
            {
                lblAutoclose.Text = "Closing in " + 3.ToString() + " seconds...";
                lblAutoclose.Visible = true;
                for (int i = 2; i >= 0; i--)
                {
                    if (abortAutoclose)
                    {
                        break;
                    }

                    lblAutoclose.Text = "Closing in " + (i + 1).ToString() + " seconds...";
                    await Task.Delay(1000);
                }

                if (abortAutoclose)
                {
                    return;
                }
                ApplicationLog.Trace("ProgressDialogAutoClosed");
                this.Close();
                this.DialogResult = DialogResult.OK;
            }
        }

        private bool IsAutocloseEnabledFor(MessageType finalLogType)
            => IsAutocloseEnabledFor(finalLogType, Settings.CurrentSettings.AutoCloseOnResult, this.PreventAutoClose);

        /// <summary>
        /// Maps the final type to a settings result and checks whether that result is listed. Types
        /// with no mapping, such as Progress or Adding, never auto-close; a Warning with the list
        /// [Success, Warning] returns true.
        /// </summary>
        internal static bool IsAutocloseEnabledFor(MessageType finalLogType, IEnumerable<Settings.OperationResult_Type> autoCloseOnResult, bool preventAutoClose)
        {
            if (preventAutoClose)
            {
                return false;
            }

            var operationResult = finalLogType switch
            {
                MessageType.Complete => Settings.OperationResult_Type.Success,
                MessageType.Info => Settings.OperationResult_Type.Info,
                MessageType.Warning => Settings.OperationResult_Type.Warning,
                MessageType.Error => Settings.OperationResult_Type.Error,
                MessageType.Cancel => Settings.OperationResult_Type.Cancel,
                _ => (Settings.OperationResult_Type?)null

            };

            if (operationResult == null)
            {
                return false;
            }

            return autoCloseOnResult.Contains(operationResult!.Value);
        }

        private static void DisplayBackground(MessageType? lastMessageType, ListView lsvProgress)
        {
            lsvProgress.SetBackgroundImage(GetBackgroundImageType(lastMessageType));
        }

        /// <summary>
        /// Only Error, Warning, Info and Complete have an image; Cancel, null and every other type
        /// give None.
        /// </summary>
        private static ListViewExtensions.BackgroundImageType GetBackgroundImageType(MessageType? lastMessageType)
        {
            return lastMessageType switch
            {
                MessageType.Error => ListViewExtensions.BackgroundImageType.Error,
                MessageType.Warning => ListViewExtensions.BackgroundImageType.Warning,
                MessageType.Info => ListViewExtensions.BackgroundImageType.Info,
                MessageType.Complete => ListViewExtensions.BackgroundImageType.Success,
                _ => ListViewExtensions.BackgroundImageType.None
            };
        }

        /// <summary>
        /// Only enqueues, so it returns at once; the row appears on a later timer tick.
        /// </summary>
        internal void LogMessage(ProgressLog log)
        {
            _logsToRender.Enqueue(log);
        }

        /// <summary>
        /// Runs on the UI thread from tmrFlush_Tick; logs with a null message are dropped and do
        /// not set the warning or error flags.
        /// </summary>
        private void LogMessageActual(ProgressLog log)
        {
            void WriteLines(ProgressLog b)
            {
                // A log that rewrites earlier rows adds nothing here; otherwise one row is
                // appended per wrapped chunk.
                if (OverwriteLine(b))
                {
                    return;
                }

                this.lsvProgress.Items.AddRange(b.ToListViewItem(lsvProgress.Columns[1].Width, lsvProgress.Font).ToArray());
            }
            bool OverwriteLine(ProgressLog h)
            {
                // Logs without an Id are always appended as new rows.
                if (h.Id == null)
                {
                    return false;
                }

                // Find matches on item Name, which ToListViewItem sets to the Id, so every wrapped
                // row of the earlier message with that Id is found.
                var lastItems = this.lsvProgress.Items
                    .Find(h.Id, false)
                    .Where(x => x.Index >= 0)
                    .ToArray();

                if (lastItems.Length == 0)
                {
                    return false;
                }

                // If the first matching row lies more than 500 rows above the end, its rows lose
                // their Name so they no longer match, and the update is appended instead. With 600
                // rows and a first match at index 50, 550 > 500, so it appends.
                if (this.lsvProgress.Items.Count - lastItems[0].Index > 500)
                {
                    // means that if we have more than 500 lines on the log, the first lines will no longer be "live":
                    foreach (var item in lastItems)
                    {
                        item.Name = null;
                        foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                        {
                            item.Name = null;
                        }
                    }
                    return false; // we need to add new lines and let this go on the oven (hide at the top)
                }

                // Pads with blank rows so that a shorter message blanks the leftover old rows
                // instead of leaving stale text.
                var newItems = h.ToListViewItem(lsvProgress.Columns[1].Width, lsvProgress.Font).ToList();
                var indexes = lastItems.Select(x => x.Index).ToArray();
                while (newItems.Count < indexes.Length)
                {
                    newItems.Add(h.EmptyLine());
                }

                // Old rows are replaced in place and extra new rows are inserted after the last
                // old one. With old rows at 10 and 11 and four new rows, rows 10 and 11 are
                // replaced and the rest go in at 12 and 13.
                for (int i = 0; i < Math.Max(indexes.Length, newItems.Count); i++)
                {
                    if (i < lastItems.Length && i < newItems.Count)
                    {
                        this.lsvProgress.Items[indexes[i]] = newItems[i];
                    }
                    else
                    {
                        if (i < newItems.Count)
                        {
                            this.lsvProgress.Items.Insert(indexes[lastItems.Length - 1] + 1 + (i - lastItems.Length), newItems[i]);
                        }
                    }
                }
                return true;
            }

            if (this.IsDisposed)
            {
                return;
            }

            if (log.Message == null)
            {
                return;
            }

            var items = this.lsvProgress.Items.Count;
            WriteLines(log);

            // Scrolls only when rows were added, so in-place rewrites do not move the view.
            if (this.lsvProgress.Items.Count > items)
            {
                this.lsvProgress.AutoScroll();
            }

            if (log.Type == MessageType.Warning)
            {
                _hasWarnings = true;
            }

            if (log.Type == MessageType.Error)
            {
                _hasErrors = true;
            }
        }

        /// <summary>
        /// The name is shown in the first column; the type also picks the row colour, the
        /// background image and the auto-close rule.
        /// </summary>
        internal enum MessageType
        {
            Info,
            Preparing,
            Connecting,
            Adding,
            Reading,
            Sending,
            Complete,
            Error,
            Deleting,
            Warning,
            Progress,
            Writing,
            Cancel,
        }

        /// <summary>
        /// Id ties later logs to the rows of an earlier one so that they can be rewritten in place.
        /// </summary>
        internal record ProgressLog(MessageType Type, string Message, string Id = null)
        {
            /// <summary>
            /// Builds one row: textOverride carries a wrapped chunk, Name holds the Id for lookup,
            /// and the colour follows the type through the theme.
            /// </summary>
            private ListViewItem ToListViewItem(string textOverride)
            {
                var itemToAdd = new ListViewItem(new[] { this.Type.ToString(), textOverride ?? this.Message });
                itemToAdd.Name = Id;
                itemToAdd.Tag = this.Type.ToString();
                itemToAdd.ForeColor = this.Type switch
                {
                    MessageType.Info => Color.Blue.ApplyTheme(),
                    MessageType.Error => Color.Red.ApplyTheme(),
                    MessageType.Cancel => Color.Red.ApplyTheme(),
                    MessageType.Warning => Color.DarkGoldenrod.ApplyTheme(),
                    MessageType.Progress => Color.Gray.ApplyTheme(),
                    MessageType.Complete => Color.Green.ApplyTheme(),
                    _ => Color.Black.ApplyTheme()
                };

                return itemToAdd;
            }

            public ListViewItem ToListViewItem()
            {
                return this.ToListViewItem(null);
            }

            public IEnumerable<ListViewItem> ToListViewItem(int width, Font font)
            {
                // Splits the message into chunks that fit the given pixel width and builds one row
                // per chunk.
                return this.Message.WrapStringToPixels(width, font).Select(x => this.ToListViewItem(x));
            }

            /// <summary>
            /// Its single space gives a blank row that still carries the Id and type.
            /// </summary>
            public ListViewItem EmptyLine()
            {
                return this.ToListViewItem(" ");
            }
            public static ProgressLog Complete(string message, string id = null) => new(MessageType.Complete, message, id);
            public static ProgressLog Error(string message, string id = null) => new(MessageType.Error, message, id);
            public static ProgressLog Warn(string message, string id = null) => new(MessageType.Warning, message, id);
            public static ProgressLog Info(string message, string id = null) => new(MessageType.Info, message, id);
            public static ProgressLog Cancel(string message, string id = null) => new(MessageType.Cancel, message, id);
        }

        private void ForceItemRedraw()
        {
            if (lsvProgress.Items.Count > 0)
            {
                lsvProgress.RedrawItems(0, lsvProgress.Items.Count - 1, false);
            }
        }

        /// <summary>
        /// Inside one BeginUpdate/EndUpdate pair, keeps dequeuing logs until a time budget of one
        /// timer interval (10 ms) has passed.
        /// </summary>
        private void tmrFlush_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_logsToRender.IsEmpty)
                {
                    return;
                }
                lsvProgress.BeginUpdate();

                var endTime = DateTime.Now.AddMilliseconds(this.tmrFlush.Interval);

                while (DateTime.Now < endTime)
                {
                    if (_logsToRender.TryDequeue(out var logToRender))
                    {
                        this.LogMessageActual(logToRender);
                    }
                }
                lsvProgress.EndUpdate();

                if (!this._verticalScrollBarAppeared)
                {
                    // Once both scrollbars show, narrows the message column by the vertical
                    // scrollbar width, at most once for the life of the form.
                    if (lsvProgress.IsScrollbarVisible(ScrollBarExtensions.Position.Vertical) && lsvProgress.IsScrollbarVisible(ScrollBarExtensions.Position.Horizontal))
                    {
                        lsvProgress.Columns[1].Width -= SystemInformation.VerticalScrollBarWidth;
                        this._verticalScrollBarAppeared = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "tmrFlush_Tick", null, false);
            }
        }

        /// <summary>
        /// Acts only while the countdown label is visible, so clicks before Done do not stop a
        /// later auto-close.
        /// </summary>
        private void AbortAutoclose()
        {
            try
            {
                if (this.lblAutoclose.Visible)
                {
                    ApplicationLog.Trace("ProgressDialogAbortAutoClose");
                    this.abortAutoclose = true;
                    this.lblAutoclose.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "AbortAutoclose");
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("ProgressDialogClosed");
                this.Close();
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.btnOK_Click");
            }
        }

        /// <summary>
        /// The label, list, form and Cancel-button handlers below all route into AbortAutoclose.
        /// </summary>
        private void lblAutoclose_Click(object sender, EventArgs e)
        {
            this.AbortAutoclose();
        }

        private void lsvProgress_Click(object sender, EventArgs e)
        {
            this.AbortAutoclose();
        }

        private void CommitProgressForm_Click(object sender, EventArgs e)
        {
            this.AbortAutoclose();
        }

        private void btnOK_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void btnCancel_MouseDown(object sender, MouseEventArgs e)
        {
            this.AbortAutoclose();
        }
        /// <summary>
        /// Refits only the message column; the first column keeps the width set on Shown.
        /// </summary>
        private void lsvProgress_Resize(object sender, EventArgs e)
        {
            try
            {
                this.ResizeListviewColumnHeaders(allColumns: false);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "lsvProgress_Resize");
            }
        }

        /// <summary>
        /// components holds the flush timer, so disposing it stops the timer too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK starts disabled until Done, the timer ticks every 10 ms, and ControlBox is off, so
        /// the dialog closes only through its buttons or auto-close.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommitProgressForm));
            this.lsvProgress = new System.Windows.Forms.ListView();
            this.colOperation = new System.Windows.Forms.ColumnHeader();
            this.colMessage = new System.Windows.Forms.ColumnHeader();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.lblAutoclose = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lnkReview = new System.Windows.Forms.LinkLabel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.tmrFlush = new System.Windows.Forms.Timer(this.components);
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // lsvProgress
            // 
            this.lsvProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lsvProgress.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lsvProgress.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colOperation,
            this.colMessage});
            this.lsvProgress.FullRowSelect = true;
            this.lsvProgress.HideSelection = false;
            this.lsvProgress.Location = new System.Drawing.Point(10, 11);
            this.lsvProgress.MultiSelect = false;
            this.lsvProgress.Name = "lsvProgress";
            this.lsvProgress.Size = new System.Drawing.Size(517, 465);
            this.lsvProgress.TabIndex = 0;
            this.lsvProgress.UseCompatibleStateImageBehavior = false;
            this.lsvProgress.View = System.Windows.Forms.View.Details;
            this.lsvProgress.Click += new System.EventHandler(this.lsvProgress_Click);
            this.lsvProgress.Resize += new System.EventHandler(this.lsvProgress_Resize);
            // 
            // colOperation
            // 
            this.colOperation.Text = "Action";
            this.colOperation.Width = 75;
            // 
            // colMessage
            // 
            this.colMessage.Text = "Information";
            this.colMessage.Width = 400;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(446, 9);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 31;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.btnCancel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnCancel_MouseDown);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(364, 9);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 32;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnOK.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnOK_MouseDown);
            // 
            // lblAutoclose
            // 
            this.lblAutoclose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAutoclose.Location = new System.Drawing.Point(237, 14);
            this.lblAutoclose.Name = "lblAutoclose";
            this.lblAutoclose.Size = new System.Drawing.Size(122, 14);
            this.lblAutoclose.TabIndex = 33;
            this.lblAutoclose.Text = "Closing in 3 seconds...";
            this.lblAutoclose.Visible = false;
            this.lblAutoclose.Click += new System.EventHandler(this.lblAutoclose_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lnkReview);
            this.panel1.Controls.Add(this.btnOK);
            this.panel1.Controls.Add(this.lblAutoclose);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 477);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(536, 44);
            this.panel1.TabIndex = 34;
            // 
            // lnkReview
            // 
            this.lnkReview.ActiveLinkColor = System.Drawing.Color.Green;
            this.lnkReview.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lnkReview.Location = new System.Drawing.Point(13, 2);
            this.lnkReview.Name = "lnkReview";
            this.lnkReview.Size = new System.Drawing.Size(218, 35);
            this.lnkReview.TabIndex = 34;
            this.lnkReview.TabStop = true;
            this.lnkReview.Text = "Enjoying WelraVex?\r\nClick here to write a review!";
            this.lnkReview.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lnkReview.Visible = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.lsvProgress);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Margin = new System.Windows.Forms.Padding(2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(536, 477);
            this.panel2.TabIndex = 35;
            // 
            // tmrFlush
            // 
            this.tmrFlush.Interval = 10;
            this.tmrFlush.Tick += new System.EventHandler(this.tmrFlush_Tick);
            // 
            // CommitProgressForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(536, 521);
            this.ControlBox = false;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(552, 232);
            this.Name = "CommitProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Progress";
            this.Shown += new System.EventHandler(this.CommitProgressForm_Shown);
            this.Click += new System.EventHandler(this.CommitProgressForm_Click);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
