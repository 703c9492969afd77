/*
 * Shows a list of pending version-control file changes that the user checks and optionally
 * annotates with a log message, then hands the checked files, message and "start another commit"
 * choice back to the caller through read-only properties once the form closes with OK. The
 * constructor fills the list, and the item-check handlers are attached only in Shown, so loading
 * never triggers them. Three boolean flags stop the Select All checkbox, the per-row check
 * handlers and mouse clicks from feeding back into each other. In Scan mode the message panel and
 * OK button are hidden until Commit Changes switches the form to Commit mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    public partial class CommitMessageForm : Form
    {
        /// <summary>
        /// True only if the box was both checked and enabled when OK was pressed; it is disabled
        /// whenever every row is checked.
        /// </summary>
        internal bool IsStartAnotherCommitIndicated { get; private set; }

        /// <summary>
        /// Set on OK from the checked rows, in the list's display order; stays null if the form is
        /// cancelled.
        /// </summary>
        internal List<VCS.VCSFile> SelectedFiles { get; private set; }

        /// <summary>
        /// Empty rather than the shown notice when the message box was disabled through
        /// DisableMessageBox.
        /// </summary>
        internal string Message { get; private set; }

        private WelraVex.Database.DatabaseContext _dbCtx;

        /// <summary>
        /// Commit shows the message panel and OK; Scan hides them and shows Commit Changes, which
        /// switches the form to Commit.
        /// </summary>
        internal enum CommitMessageFormMode { Commit, Scan }
        /// <summary>
        /// Height of the message panel as laid out by the designer, kept so Commit mode can restore
        /// it after Scan mode sets it to 0.
        /// </summary>
        private readonly int _messagePanelDefaultHeight;
        private readonly string _titleSuffix;
        /// <summary>
        /// Read by UpdateWindowTitle to choose the base title.
        /// </summary>
        private CommitMessageFormMode _currentMode = CommitMessageFormMode.Commit;

        /// <summary>
        /// Stays null if its construction throws; later uses go through ?. for that reason.
        /// </summary>
        private Notification _notification = null;

        /// <summary>
        /// The constructor logs and swallows failures in three separate stages, so a theming error
        /// does not stop the list from being filled.
        /// </summary>
        internal CommitMessageForm(List<VCS.VCSFile> files, Database.DatabaseContext dbCtx, string titleSuffix = null, CommitMessageFormMode mode = CommitMessageFormMode.Commit)
        {
            // Initialize notifications
            try
            {
                _notification = new Notification(this);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm.Constructor.1", null, true);
            }
            InitializeComponent();
            // Must be read before ApplyMode, because Scan mode sets the panel height to 0.
            _messagePanelDefaultHeight = pnlTop.Height;
            _titleSuffix = titleSuffix;
            ApplyMode(mode);
            try
            {
                this.ApplyTheme();
                _notification?.NotifyOfEvents();
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm.Constructor.2", null, true);
            }
            try
            {
                // Lets pending window messages be processed before the possibly long item load.
                Application.DoEvents();
                AddChangeItems(files);
                UpdateCommitActionAvailability();
                if (Settings.CurrentSettings.StartCommitWithObjectsUnchecked)
                {
                    // When the setting is on, the start-another-commit box starts checked.
                    chkStartAnotherCommit.Checked = true;
                }
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm.Constructor.3", null, true);
            }
            // Add DBCtx to class scope
            _dbCtx = dbCtx;
        }

        /// <summary>
        /// Whatever text is shown here is not returned as Message, because btnSave_Click reads the
        /// text only while the box is enabled.
        /// </summary>
        internal void DisableMessageBox(string notice)
        {
            txtMessage.Enabled = false;
            txtMessage.Text = notice;
        }

        #region Events and Methods

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Read before the empty-selection check, so it is updated even when OK does
                // nothing.
                IsStartAnotherCommitIndicated = chkStartAnotherCommit.Checked && chkStartAnotherCommit.Enabled;
                SelectedFiles = GetCheckedItems();
                if (SelectedFiles.Count == 0)
                {
                    // With nothing checked, OK leaves the form open without any message; the
                    // button is normally disabled in that case anyway.
                    return;
                }

                // A licensing failure keeps the form open with the chosen files still checked.
                if (!WelraVex.Licensing.LicenseModel.IsProperlyLicensed(_dbCtx, this, true)) return;

                Message = (txtMessage.Enabled ? txtMessage.Text : "");
                Close();
                // Set after Close, so a modal caller receives OK rather than the Cancel result of
                // btnCancel.
                DialogResult = DialogResult.OK;
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm.btnSave_Click", null, true);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("CommitCancel", "1m");
                Close();
                DialogResult = DialogResult.Cancel;
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm.btnCancel_Click", null, true);
            }
        }

        /// <summary>
        /// Every row's Tag holds the VCSFile it was built from, so a row without one would fail the
        /// cast here.
        /// </summary>
        private List<VCS.VCSFile> GetCheckedItems()
        {
            // Get checked items
            return lstItems.Items.Cast<ListViewItem>().Where(x => x.Checked == true).Select(x => (VCS.VCSFile)x.Tag).ToList();
        }

        private void AddChangeItems(List<VCS.VCSFile> files)
        {
            using (new TimedLogOperation("CommitMessageForm.AddChangeItems", files.Count))
            {
                // Rows are grouped by operation, then type, then object name.
                var items = files.Select(x => new ChangeListViewItem(x))
                    .OrderBy(x => x.Operation)
                    .ThenBy(x => x.Type)
                    .ThenBy(x => x.Object)
                    .ToList();
                lstItems.Items.AddRange(items.Select(x => x.ToListViewItem()).ToArray());
                // Select All can reach the Indeterminate state only when at least one change is a
                // delete.
                chkAll.ThreeState = items.Any(x => x.Operation == CommitOperation_Type.Delete);
            }
        }

        /// <summary>
        /// True between MouseDown and MouseUp on the list; lstItems_ItemCheck uses it to undo any
        /// check change made by a mouse click, so checks change only through the keyboard or Select
        /// All.
        /// </summary>
        private bool disableUserChecking = false;

        /// <summary>
        /// Re-entrancy guard: setting chkAll.CheckState raises chkAll_CheckedStateChanged, and the
        /// bulk row changes there must not recompute Select All mid-loop.
        /// </summary>
        bool disableAutomaticChecking = false;

        /// <summary>
        /// Set while Select All changes many rows at once so the per-row handlers skip each single
        /// change.
        /// </summary>
        bool disableCheckboxEventHandlers = false;

        private void SetSelectAllCheckboxState()
        {
            // Abort if we're programmatically checking stuff
            if (disableAutomaticChecking) return;

            disableAutomaticChecking = true;

            // For three rows with two checked, neither All test holds, so the box becomes
            // Indeterminate. An empty list passes the first All test and gives Unchecked.
            chkAll.CheckState = lstItems.Items.Cast<ListViewItem>().All(x => x?.Checked == false) ?
                CheckState.Unchecked :
                    (lstItems.Items.Cast<ListViewItem>().All(x => x?.Checked == true) ?
                    CheckState.Checked :
                    CheckState.Indeterminate);
            disableAutomaticChecking = false;
            SetStartAnotherCommitCheckboxState();
        }

        private void SetStartAnotherCommitCheckboxState()
        {
            // Starting another commit only makes sense if some rows are left unchecked.
            chkStartAnotherCommit.Enabled = (chkAll.CheckState != CheckState.Checked);
        }

        private void ResizeListviewColumnHeaders(bool allColumns)
        {
            if (allColumns)
            {
                // Shrinking every column first lets the auto-resize calls below size them without
                // their old widths getting in the way.
                lstItems.Columns[0].Width = 1;
                lstItems.Columns[1].Width = 1;
                lstItems.Columns[2].Width = 1;

                lstItems.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.HeaderSize);

                lstItems.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.HeaderSize);

                lstItems.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.HeaderSize);
            }

            // Set object column to whatever's left over
            lstItems.Columns[0].Width -= lstItems.Columns.Cast<ColumnHeader>().Sum(x => x.Width) - lstItems.ClientRectangle.Width;
        }

        /// <summary>
        /// Runs after each row's check state changes; keeps the OK buttons and Select All in step
        /// with the rows.
        /// </summary>
        private void lstItems_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            try
            {
                if (disableCheckboxEventHandlers) return;

                UpdateCommitActionAvailability();
                SetSelectAllCheckboxState();
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "lstItems_ItemChecked", null, false);
            }
        }

        /// <summary>
        /// Diffs the row under the cursor; a double-click on empty space does nothing.
        /// </summary>
        private async void lstItems_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                var listItem = lstItems.HitTest(e.X, e.Y)?.Item;
                if (listItem == null) return;

                ApplicationLog.Trace("DiffStart", "lstItems_MouseDoubleClick");
                // ConfigureAwait(false) means the logging after the await may run off the UI
                // thread.
                await Utils.DiffViewer.DiffAsync(listItem.Tag as VCS.VCSFile).ConfigureAwait(false);
                ApplicationLog.Debug("DiffSuccess");
            }
            catch (Exception exe)
            {
                // A cancelled diff is logged as a trace and shows no error.
                if (exe.IsCancellation())
                {
                    ApplicationLog.Trace("DiffCancel");
                    return;
                }
                ApplicationLog.Error("DiffError", exe.Message);
                ExceptionHandler.Log(exe, "lstItems_MouseDoubleClick", null, false);
            }
        }

        private async void lstItems_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Enter arrives as a carriage return; it is marked handled even when the selection
                // count means no diff is started.
                if (e.KeyChar != '\r') return;
                e.Handled = true;
                if (lstItems.SelectedItems.Count != 1) return;

                ApplicationLog.Trace("DiffStart", "lstItems_KeyPress");
                await Utils.DiffViewer.DiffAsync(lstItems.SelectedItems[0].Tag as VCS.VCSFile).ConfigureAwait(false);
                ApplicationLog.Debug("DiffSuccess");
            }
            catch (Exception exe)
            {
                if (exe.IsCancellation())
                {
                    ApplicationLog.Trace("DiffCancel");
                    return;
                }
                ApplicationLog.Error("DiffError", exe.Message);
                ExceptionHandler.Log(exe, "lstItems_KeyPress", null, false);
            }
        }

        private void ctxCopyName_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstItems.SelectedItems.Count != 1) return;

                var displayName = ((VCS.VCSFile)lstItems.SelectedItems[0].Tag)?.Data?.DisplayName;

                // Clipboard.SetText throws on an empty or null string, so missing names are
                // skipped here.
                if (string.IsNullOrEmpty(displayName)) return;

                Clipboard.SetText(displayName);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "ctxCopyName_Click", null, false);
            }
        }

        private void ctxCopyPath_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstItems.SelectedItems.Count != 1) return;

                var relPath = ((VCS.VCSFile)lstItems.SelectedItems[0].Tag)?.RelPath_FwdSlash;

                if (string.IsNullOrEmpty(relPath)) return;

                Clipboard.SetText(relPath);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "ctxCopyPath_Click", null, false);
            }
        }

        private void ctxOpen_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstItems.SelectedItems.Count != 1) return;

                ApplicationLog.Trace("OpenStart", "ctxOpen_Click");

                // Tag is cast directly here, so a row without a VCSFile throws into the catch
                // below.
                var repoScript = ((VCS.VCSFile)lstItems.SelectedItems[0].Tag).GetRepoScript();

                if (repoScript == null)
                {
                    Common.ShowErrorMessageBox("Script not found in repository");
                    ApplicationLog.Error("OpenError", "Script not found");
                    return;
                }

                // The second argument is passed as false; its meaning lies in
                // CreateNewScriptWindow.
                MenuItems.WelraVexContextMenu.CreateNewScriptWindow(repoScript, false);
                ApplicationLog.Debug("OpenSuccess");
            }
            catch (Exception exe)
            {
                ApplicationLog.Error("OpenError", exe.Message);
                ExceptionHandler.Log(exe, "ctxOpen_Click", null, false);
            }
        }

        private async void ctxDiff_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstItems.SelectedItems.Count != 1) return;
                ApplicationLog.Trace("DiffStart", "ctxDiff_Click");
                await Utils.DiffViewer.DiffAsync(lstItems.SelectedItems[0].Tag as VCS.VCSFile).ConfigureAwait(false);
                ApplicationLog.Debug("DiffSuccess");
            }
            catch (Exception exe)
            {
                if (exe.IsCancellation())
                {
                    ApplicationLog.Trace("DiffCancel");
                    return;
                }
                ApplicationLog.Error("DiffError", exe.Message);
                ExceptionHandler.Log(exe, "ctxDiff_Click", null, false);
            }
        }

        /// <summary>
        /// The context menu appears only when exactly one row is selected; a right-click on a row
        /// first makes it the single selection in lstItems_MouseDown.
        /// </summary>
        private void ctxChangeItem_Opening(object sender, CancelEventArgs e)
        {
            if (lstItems.SelectedItems.Count != 1)
            {
                e.Cancel = true;
                return;
            }
        }

        private void lstItems_MouseDown(object sender, MouseEventArgs e)
        {
            // Set for every mouse button, so any check toggle caused by the press is reverted in
            // lstItems_ItemCheck until MouseUp.
            disableUserChecking = true;
            if (e.Button == MouseButtons.Right)
            {
                var listItem = lstItems.HitTest(e.X, e.Y)?.Item;
                if (listItem != null)
                {
                    // Replaces any multi-selection so the context menu acts on the clicked row.
                    lstItems.SelectedItems.Clear();
                    listItem.Selected = true;
                }
            }
        }
        private void lstItems_MouseUp(object sender, MouseEventArgs e)
        {
            disableUserChecking = false;
        }

        private void lstItems_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            try
            {
                if (disableCheckboxEventHandlers) return;
                if (disableUserChecking)
                {
                    // Cancels the pending change by keeping the current value.
                    e.NewValue = e.CurrentValue;
                    return;
                }
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "lstItems_ItemCheck", null, false);
            }
        }

        private void txtMessage_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Ctrl+Enter submits the commit
                if (e.KeyChar == '\n' && Control.ModifierKeys.HasFlag(Keys.Control))
                {
                    e.Handled = true;
                    // btnSave_Click ignores its arguments, so passing null is fine.
                    btnSave_Click(null, null);
                }
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "txtMessage_KeyPress", null, false);
            }
        }

        private void CommitMessageForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // Set columns to customized width
                ResizeListviewColumnHeaders(true);
                // Runs before the handlers below are attached, so setting Select All here cannot
                // reach the row handlers.
                SetSelectAllCheckboxState();
                // Attached only after the form is shown, so check states set while rows were added
                // never triggered these handlers.
                lstItems.ItemCheck += new ItemCheckEventHandler(lstItems_ItemCheck);
                lstItems.ItemChecked += new ItemCheckedEventHandler(lstItems_ItemChecked);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm_Shown", null, false);
            }
        }

        private void CommitMessageForm_Resize(object sender, EventArgs e)
        {
            try
            {
                // Passes false: only the object column is refitted to the new width, leaving the
                // other two as sized on Shown.
                ResizeListviewColumnHeaders(false);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm_Resize", null, false);
            }
        }

        private void CommitMessageForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Keeps the window no taller than the working area of the screen it opens on.
                this.Height = Math.Min(this.Height, Screen.FromControl(this).WorkingArea.Height);
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "CommitMessageForm_Load", null, true);
            }
        }

        private void btnCommitChanges_Click(object sender, EventArgs e)
        {
            try
            {
                // Moving from Scan to Commit reveals the message panel and OK button; focus goes
                // to the message so the user can type right away.
                ApplyMode(CommitMessageFormMode.Commit);
                txtMessage.Focus();
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "btnCommitChanges_Click", null, true);
            }
        }

        private void chkAll_CheckedStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (disableAutomaticChecking) return;

                disableAutomaticChecking = true;
                disableCheckboxEventHandlers = true;
                // BeginUpdate stops the list from redrawing once per row.
                lstItems.BeginUpdate();
                switch (chkAll.CheckState)
                {
                    case CheckState.Checked:
                        // Check all rows
                        foreach (ListViewItem item in lstItems.Items)
                        {
                            item.Checked = true;
                        }
                        break;
                    case CheckState.Unchecked:
                        // Uncheck all rows
                        foreach (ListViewItem item in lstItems.Items)
                        {
                            item.Checked = false;
                        }
                        break;
                    // A click reaches this state only when ThreeState is on, which AddChangeItems
                    // enables only when a delete is present.
                    case CheckState.Indeterminate:
                        // Check all rows except those shown in red
                        foreach (ListViewItem item in lstItems.Items)
                        {
                            // Compares against the themed red, since ApplyTheme adjusts the
                            // colour; rows drawn in any other colour end up checked.
                            item.Checked = item.ForeColor != Color.Red.ApplyTheme();
                        }
                        break;
                }
                lstItems.EndUpdate();
                disableAutomaticChecking = false;
                disableCheckboxEventHandlers = false;
                // The per-row handlers were skipped during the loop, so the buttons and
                // start-another-commit box are updated once here.
                UpdateCommitActionAvailability();
                SetStartAnotherCommitCheckboxState();
            }
            catch (Exception exe)
            {
                ExceptionHandler.Log(exe, "chkAll_CheckedStateChanged", null, true);
            }
        }

        private void ApplyMode(CommitMessageFormMode mode)
        {
            bool isScanMode = mode == CommitMessageFormMode.Scan;

            _currentMode = mode;

            pnlTop.Visible = !isScanMode;
            // A height of 0 lets the docked centre panel fill the space the hidden message panel
            // leaves.
            pnlTop.Height = isScanMode ? 0 : _messagePanelDefaultHeight;

            btnSave.Visible = !isScanMode;
            btnCommitChanges.Visible = isScanMode;

            btnCancel.Text = isScanMode ? "&Close" : "&Cancel";

            chkStartAnotherCommit.Visible = !isScanMode;

            UpdateWindowTitle();
            UpdateCommitActionAvailability();
        }

        private void UpdateWindowTitle()
        {
            var baseTitle = _currentMode == CommitMessageFormMode.Scan ? "Uncommitted Changes" : "Commit Log Message";

            // With the suffix "db1" in Commit mode the title is "Commit Log Message - db1"; a null
            // or empty suffix leaves only the base title.
            Text = string.IsNullOrEmpty(_titleSuffix)
                ? baseTitle
                : $"{baseTitle} - {_titleSuffix}";
        }

        /// <summary>
        /// OK and Commit Changes are enabled only while at least one row is checked; only the one
        /// visible in the current mode matters.
        /// </summary>
        private void UpdateCommitActionAvailability()
        {
            bool hasCheckedItems = lstItems.CheckedItems.Count > 0;

            btnSave.Enabled = hasCheckedItems;
            btnCommitChanges.Enabled = hasCheckedItems;
        }
    }
}
#endregion
