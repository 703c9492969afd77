/*
 * Shows a commit history in a virtual grid, the files changed in the selected revision, and the
 * script and diffs for the selected file. Two static entry points create the form: Show opens it
 * non-modally, owned by a progress window, and GetRevision opens it modally to pick a revision and
 * returns its id together with the script of its primary file. All loading, filtering, selection
 * state and scripts live in HistoryFormModel. The form pushes grid selections into the model's
 * indexes and reacts to its PropertyChanged events to toggle loading overlays, the empty-history
 * link and the select button. Search input is debounced by 300 ms, history rows load in chunks of
 * 100 as the user scrolls to the end, and diff tabs can be popped out into their own window and
 * return when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.MenuItems;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    public partial class HistoryForm : Form
    {

        /// <summary>
        /// Holds the history, files, selection and scripts that every handler reads. It is assigned
        /// only after the cancellation callback is registered.
        /// </summary>
        private readonly HistoryFormModel _model;
        /// <summary>
        /// Created in code rather than in the designer and placed in the Diff tab. It is bound to
        /// the previous and selected revision scripts of the selected file.
        /// </summary>
        private DiffPlex.WindowsForms.Controls.DiffViewer _diffView;
        /// <summary>
        /// Compares the selected revision's script (old) with the database script (new). It is only
        /// parented to a tab when _isDiffDbViewAvailable is true.
        /// </summary>
        private DiffPlex.WindowsForms.Controls.DiffViewer _diffDbView;
        /// <summary>
        /// Fixed at construction: true only in Item context with a non-blank database script. It
        /// gates the database bindings and the adding and removing of tabDiffDb on file selection.
        /// </summary>
        private bool _isDiffDbViewAvailable;
        /// <summary>
        /// Restarted on every keystroke, so the filter runs once, 300 ms after the last change.
        /// </summary>
        private readonly System.Windows.Forms.Timer _searchDebounceTimer;
        /// <summary>
        /// Mouse position where a left-button drag over the tab strip began. It is null while no
        /// drag gesture is being tracked.
        /// </summary>
        private Point? _tabClickStartPosition;

        [DllImport("user32.dll", EntryPoint = "LockWindowUpdate")]
        internal static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Raised by the empty-history link. Both static entry points subscribe before showing the
        /// form, and their handlers close it and then run the caller's startCommit action.
        /// </summary>
        private event EventHandler StartCommit;

        /// <summary>
        /// Non-modal entry point. The progress window owns the cancellation token, shows the
        /// outcome when the history form closes, and acts as the owner of the history form. The
        /// method returns as soon as the form is shown.
        /// </summary>
        internal static void Show(
            ConnectionInfo connection,
            HistoryFormModel.ContextType context,
            Action startCommit,
            IEnumerable<Database.DBObject> scopeObjects = null)
        {
            // Records which entry point opened the history, so the two paths can be told apart in
            // the log.
            ApplicationLog.Trace("HistoryOpen", nameof(Show));

            // Our cancellation window cannot have the event handler that needs to close the app window
            var progressWindow = new CommitProgressForm("Read History", out CancellationToken cancellationToken);
            // Progress<T> posts each report to the synchronization context that was current when
            // it was constructed, so LogMessage runs there and not on the reporting thread.
            var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            // Shown first because it becomes the owner passed to form.Show below.
            progressWindow.Show();

            try
            {
                // Show passes false for both boolean flags, whereas GetRevision passes true and an
                // Item-context test. If the constructor throws, the catch below only logs.
                var form = new HistoryForm(new HistoryFormModel(connection, context, progressWindow, progress, false, false, cancellationToken: cancellationToken, scopeObjects: scopeObjects));
                // Finalises the progress window when the history closes. The async lambda catches
                // everything itself, because an exception escaping an async void delegate would
                // reach the UI message loop.
                form.FormClosed += async (sender, e) =>
                {
                    try
                    {
                        // A cancelled token reports Cancel instead of Complete. The constructor
                        // also closes the form on cancellation, so this branch is the usual path
                        // for a cancelled read.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Cancel, "Operation canceled."));
                            ApplicationLog.Trace("HistoryCancel");
                            return;
                        }

                        await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Complete, "Operation successful."));
                        ApplicationLog.Trace("HistoryClose");
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "HistoryForm.Show.FormClosed"); }
                };
                // The form closes before the caller's action runs. startCommit is invoked without
                // a null check here, so a null action throws, and that exception is logged by the
                // catch.
                form.StartCommit += (sender, e) =>
                {
                    try
                    {
                        form.Close();
                        startCommit.Invoke();
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "HistoryForm.Show.StartCommit", null, true); }
                };
                // The window is owned by the progress window, so it stays above it and minimises
                // with it.
                form.Show(progressWindow);
            }
            catch (Exception ex)
            {
                // Any unhandled exceptions should just log here. We don't want to raise further.
                if (!ex.IsRoutine())
                {
                    foreach (var e in ex.GetAllExceptions(false))
                    {
                        ExceptionHandler.Log(e, "HistoryForm");
                    }
                }
            }
        }

        /// <summary>
        /// Modal entry point for choosing a revision. On success it returns a Success envelope. On
        /// any exception it records a Failure for the finally block's log entry and then rethrows,
        /// so callers receive the exception rather than a failure envelope.
        /// </summary>
        internal static async Task<Envelope<Revision>> GetRevision(
            ConnectionInfo connection,
            HistoryFormModel.ContextType context,
            IWin32Window parentWindow,
            IProgress<CommitProgressForm.ProgressLog> progress,
            CancellationToken cancellationToken,
            Action startCommit = null,
            IEnumerable<Database.DBObject> scopeObjects = null)
        {
            ApplicationLog.Trace("HistoryOpen", nameof(GetRevision));
            // The placeholder failure is overwritten by both the success path and the catch, so
            // the finally block logs the real outcome.
            Envelope<Revision> result = Envelope<Revision>.Failure("Unknown error");
            try
            {
                // To simplify damage control we let this form throw its own exceptions and close the appropriate windows.
                var form = new HistoryForm(new HistoryFormModel(connection, context, parentWindow, progress, true, context == HistoryFormModel.ContextType.Item, cancellationToken: cancellationToken, scopeObjects: scopeObjects));
                // startCommit is optional in this entry point, so it is invoked with ?. and a null
                // action does nothing.
                form.StartCommit += (sender, e) =>
                {
                    try
                    {
                        form.Close();
                        startCommit?.Invoke();
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "HistoryForm.GetRevision.StartCommit", null, true); }
                };
                // Any result other than OK becomes a cancellation: the Cancel button, Escape in
                // select mode, the close box (FormClosing turns it into Cancel), or token
                // cancellation. The exception is caught below and rethrown.
                if (form.ShowDialog(parentWindow) != DialogResult.OK)
                {
                    throw new OperationCanceledException();
                }

                // While GetSelection awaits the script, the throbber keeps reporting a Preparing
                // message. Both using blocks dispose their objects even when an exception leaves
                // the block.
                using (var sp = new Utils.SteadyProgress(progress, cancellationToken))
                using (var throbber = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Fetching selected revision... {0}")))
                {
                    // ShowDialog does not dispose the form when it closes, so the model and its
                    // selection are still readable at this point.
                    var selection = await form.GetSelection();
                    // Null means the dialog returned OK without a selected revision. This is
                    // treated like a cancel.
                    if (selection == null)
                    {
                        throw new OperationCanceledException();
                    }
                    result = Envelope<Revision>.Success(selection);
                }
            }
            catch (Exception ex)
            {
                // Records the failure so the finally block can choose between the cancel and error
                // logs. The envelope itself is then discarded by the rethrow.
                result = Envelope<Revision>.Failure(ex);

                // Any unhandled exceptions should just log here. We don't want to raise further.
                if (!ex.IsRoutine())
                {
                    foreach (var e in ex.GetAllExceptions(false))
                    {
                        ExceptionHandler.Log(e, "HistoryForm");
                    }
                }
                // A bare throw keeps the original stack trace. The return below is reached only on
                // success.
                throw;
            }
            finally
            {
                // Sorts the outcome into one of three log entries: success, cancellation or
                // failure.
                if (result.IsSuccessful)
                {
                    ApplicationLog.Debug("HistorySuccess", result.Error);
                }
                else if (result.IsCancellation == true)
                {
                    ApplicationLog.Debug("HistoryCancel", result.Error);
                }
                else
                {
                    ApplicationLog.Error("HistoryFail", result.Error);
                }
            }
            return result;
        }

        /// <summary>
        /// Private: instances come only from Show and GetRevision. Steps run in this order:
        /// designer controls, diff viewers, tab pruning, theming and layout tweaks, mode setup,
        /// cancellation hook, bindings, grid and search wiring. The model's PropertyChanged handler
        /// is attached last, once all controls exist.
        /// </summary>
        private HistoryForm(HistoryFormModel model)
        {
            InitializeComponent();

            // Create the diff views
            _diffView = new DiffPlex.WindowsForms.Controls.DiffViewer
            {
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                IsSideBySide = false,
                BorderStyle = BorderStyle.FixedSingle,
            };
            // A second viewer with the same look, used only by the "Diff with Database" tab.
            _diffDbView = new DiffPlex.WindowsForms.Controls.DiffViewer
            {
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                IsSideBySide = false,
                BorderStyle = BorderStyle.FixedSingle,
            };

            // Add the diff views.
            tabDiff.Controls.Add(_diffView);

            // Check if we should/can add the diff with database tab.
            _isDiffDbViewAvailable = model.Context == HistoryFormModel.ContextType.Item && !string.IsNullOrWhiteSpace(model.DiffDatabaseScript);

            // When the database diff is unavailable, the tab is removed here. The files grid
            // handler only re-adds it while this flag is true.
            if (_isDiffDbViewAvailable)
            {
                tabDiffDb.Controls.Add(_diffDbView);
            }
            else
            {
                tabs.TabPages.Remove(tabDiffDb);
            }

            // Themes the form before the button position is computed, because the colour test
            // below reads the themed BackColor.
            this.ApplyTheme();
            // Pins the pop-out button to the top-right corner of its parent over the tab strip.
            // Its Top|Right anchor keeps it there when the form is resized.
            btnOpenInNewWindow.Left = btnOpenInNewWindow.Parent.Width - btnOpenInNewWindow.Width;
            btnOpenInNewWindow.Top = 0;
            // When theming left the button on SystemColors.Control, it is shifted a further 2 px
            // to the left.
            if (btnOpenInNewWindow.BackColor == SystemColors.Control)
            {
                btnOpenInNewWindow.Left -= 2;
            }
            // An alpha of 178 out of 255 makes both loading overlays about 70% opaque over their
            // themed colour.
            pnlHistoryLoading.BackColor = System.Drawing.Color.FromArgb(178, pnlHistoryLoading.BackColor);
            pnlFilesLoading.BackColor = System.Drawing.Color.FromArgb(178, pnlFilesLoading.BackColor);
            this.DoubleBuffered = true;

            // Select mode starts with a Cancel result and a disabled select button.
            // Model_PropertyChanged enables the button once a revision is selected. This mode
            // opens on the Diff tab.
            if (model.IsSelectRevisionMode)
            {
                this.DialogResult = DialogResult.Cancel;
                btnCancel.Visible = true;
                this.Text = "Select a Revision";
                btnSave.Enabled = false;
                btnSave.Text = "No Selection";
                btnSave.AutoSize = true;
                tabs.SelectedTab = tabDiff;
            }
            else
            {
                // Browse mode treats closing as OK and hides Cancel, so Close is the only button
                // shown.
                this.DialogResult = DialogResult.OK;
                btnCancel.Visible = false;
                this.Text = "History of Changes";
            }

            gridHistory.DoubleBuffered(true);
            gridFiles.DoubleBuffered(true);

            // Cancelling the token closes the form with a Cancel result. If the token is already
            // cancelled, Register runs the callback immediately.
            model.CancellationToken.Register(() =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            });

            _model = model;
            // Simple bindings refresh when the model raises PropertyChanged with the matching
            // property name.
            txtScript.DataBindings.Add("Text", _model, nameof(_model.SelectedRevisionSelectedFileScript_Formatted));
            if (_isDiffDbViewAvailable)
            {
                _diffDbView.DataBindings.Add("OldText", _model, nameof(_model.SelectedRevisionSelectedFileScript));
                _diffDbView.DataBindings.Add("OldTextHeader", _model, nameof(_model.DiffSelectedHeader));
                _diffDbView.DataBindings.Add("NewText", _model, nameof(_model.DiffDatabaseScript));
                _diffDbView.DataBindings.Add("NewTextHeader", _model, nameof(_model.DiffDatabaseHeader));
            }
            // Single-item mode hides the file list entirely. The handlers below show or hide the
            // whole lower half of the form depending on whether any tab remains.
            if (_model.IsFocusOnSingleItemMode)
            {
                gridFiles.Visible = false;
                splitFiles.Panel1Collapsed = true;
                splitFiles.Panel1.Hide();
                // Hide the diff panel when no tabs remain.
                tabs.ControlRemoved += (sender, e) =>
                {
                    try
                    {
                        // After the last tab is removed, for example when it is popped out, the
                        // lower pane of the main split collapses.
                        if (tabs.Controls.Count == 0)
                        {
                            split.Panel2Collapsed = true;
                            split.Panel2.Hide();
                        }
                    }
                    catch (Exception ex) { ExceptionHandler.Warn(ex, "SelectionModeSplitterHideMishap"); }
                };
                tabs.ControlAdded += (sender, e) =>
                {
                    try
                    {
                        // A count of 1 after an add means the first tab came back, so the lower
                        // half is restored while the file list stays collapsed.
                        if (sender is TabControl tc && tc.TabCount == 1)
                        {
                            splitFiles.Panel1Collapsed = true;
                            splitFiles.Panel1.Hide();
                            split.Panel2Collapsed = false;
                            split.Panel2.Show();
                        }
                    }
                    catch (Exception ex) { ExceptionHandler.Warn(ex, "SelectionModeSplitterShowMishap"); }
                };
            }

            // control Diffs from Script combos
            _diffView.DataBindings.Add("OldText", _model, nameof(_model.PreviousRevisionSelectedFileScript));
            // The Diff tab compares the previous revision (old) with the selected revision (new)
            // for the selected file.
            _diffView.DataBindings.Add("OldTextHeader", _model, nameof(_model.DiffPreviousHeader));
            _diffView.DataBindings.Add("NewText", _model, nameof(_model.SelectedRevisionSelectedFileScript));
            _diffView.DataBindings.Add("NewTextHeader", _model, nameof(_model.DiffSelectedHeader));

            // History Grid is virtual, and could contain a huge number of rows. Bind manually.
            DatabindHistoryGrid_VirtualMethod();
            // Selection on the history grid drives _model.SelectedRevisionIndex.
            SetHistoryGridEvents();

            // Files Grid is small, bind normally for ease of use.
            DatabindFilesGrid();

            // For example, typing "abc" with 100 ms gaps runs one search, 300 ms after the "c".
            _searchDebounceTimer = new System.Windows.Forms.Timer { Interval = 300 };
            components?.Add(_searchDebounceTimer);
            // The timer is stopped first so it fires once per burst of typing. ApplySearchAsync
            // catches its own exceptions, so this async handler does not throw.
            _searchDebounceTimer.Tick += new EventHandler(async (sender, e) =>
            {
                _searchDebounceTimer.Stop();
                await ApplySearchAsync();
            });

            // Each keystroke restarts the countdown rather than starting a second one.
            txtSearch.TextChanged += (sender, e) =>
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            };

            // Two-way binding. OnPropertyChanged pushes a click into the model immediately instead
            // of waiting for validation.
            chkFullTextSearch.DataBindings.Add(
                nameof(chkFullTextSearch.Checked),
                _model,
                nameof(HistoryFormModel.IsFullTextSearchEnabled),
                formattingEnabled: false,
                updateMode: DataSourceUpdateMode.OnPropertyChanged);

            // A toggle cancels any pending debounce and reruns the filter right away. With blank
            // search text there is nothing to re-filter, so it returns early.
            chkFullTextSearch.CheckedChanged += async (sender, e) =>
            {
                try
                {
                    _searchDebounceTimer.Stop();
                    _model.IsFullTextSearchEnabled = chkFullTextSearch.Checked;

                    if (string.IsNullOrWhiteSpace(txtSearch.Text))
                    {
                        return;
                    }

                    await ApplySearchAsync();
                }
                catch (Exception ex) { ExceptionHandler.Log(ex, "CheckedChanged"); }
            };

            // Bindings for history grid as virtual.
            void DatabindHistoryGrid_VirtualMethod()
            {
                // In virtual mode the grid stores no values. Each visible cell is fetched from
                // FilteredHistory by row index, and RowCount is set only after rows exist in the
                // model.
                gridHistory.VirtualMode = true;
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Id", MinimumWidth = 50 });
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", MinimumWidth = 50 });
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Author", HeaderText = "Author", MinimumWidth = 50 });
                // The Message column takes whatever width the three fixed columns leave.
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Message", HeaderText = "Message", MinimumWidth = 50, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
                gridHistory.CellValueNeeded += GridHistory_CellValueNeeded;
            }
            // Normal events for history grid.
            void SetHistoryGridEvents()
            {
                gridHistory.SelectionChanged += (sender, e) =>
                {
                    try
                    {
                        if (sender is DataGridView dgv)
                        {
                            // Grid rows map one-to-one onto FilteredHistory, so the row index is
                            // the model index. MultiSelect is off, so at most one row is selected,
                            // and null means none.
                            _model.SelectedRevisionIndex = dgv.SelectedRows.Count == 0 ? (int?)null : dgv.SelectedRows[0].Index;
                        }
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "SelectionChanged", null, true); }
                };
            }
            // Bindings for files grid as notmal.
            void DatabindFilesGrid()
            {
                // Files is small, so ordinary binding is used. DataBindingComplete fires after
                // each rebind and runs the two handlers in the order they are added.
                gridFiles.DataSource = _model.Files;
                gridFiles.DataBindingComplete += DataGridView_Autosize;
                gridFiles.DataBindingComplete += DataGridView_NoDefaultSelection;
                gridFiles.CellFormatting += (sender, e) =>
                {
                    try
                    {
                        // Each row's text colour comes from its FileEntry.
                        if (sender is DataGridView dgv && dgv.Rows[e.RowIndex].DataBoundItem is HistoryFormModel.FileEntry diffInfo)
                        {
                            e.CellStyle.ForeColor = diffInfo.GetColor();
                        }
                    }
                    catch (IndexOutOfRangeException) { } // Too complex to work around.
                    catch (Exception ex) { ExceptionHandler.Log(ex, "CellFormatting"); }
                };
                gridFiles.SelectionChanged += (sender, e) =>
                {
                    try
                    {
                        if (sender is DataGridView dgv &&
                            dgv.SelectedRows.Count > 0)
                        {
                            // Setting the index lets the model pick the file whose scripts feed
                            // the bound text box and diff viewers.
                            _model.SelectedFileIndex = dgv.SelectedRows[0].Index;
                            if (_isDiffDbViewAvailable && _model.SelectedFileIndex.HasValue)
                            {

                                // The database diff tab exists only while a primary file is
                                // selected. The Contains checks prevent adding it twice or
                                // removing it when it is already gone.
                                if (dgv.Rows[_model.SelectedFileIndex.Value].DataBoundItem is HistoryFormModel.FileEntry diffInfo &&
                                    diffInfo.IsPrimary())
                                {
                                    // Add Tab.
                                    if (!tabs.TabPages.Contains(tabDiffDb))
                                    {
                                        tabs.TabPages.Add(tabDiffDb);
                                    }
                                }
                                else
                                {
                                    // Remove Tab.
                                    if (tabs.TabPages.Contains(tabDiffDb))
                                    {
                                        tabs.TabPages.Remove(tabDiffDb);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "SelectionChanged"); }
                };
            }

            // Subscribed last, so every control the handler touches already exists.
            _model.PropertyChanged += Model_PropertyChanged;
        }

        /// <summary>
        /// Clears the selection after each rebind, so no file is picked automatically. The user's
        /// click then raises SelectionChanged and loads that file.
        /// </summary>
        private void DataGridView_NoDefaultSelection(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            try
            {
                if (sender is DataGridView dgv)
                {
                    dgv.ClearSelection();
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(DataGridView_NoDefaultSelection)); }
        }

        private void DataGridView_Autosize(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            try
            {
                if (sender is DataGridView dgv && dgv.ColumnCount > 0)
                {
                    dgv.Columns[dgv.ColumnCount - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    foreach (DataGridViewColumn col in dgv.Columns)
                    {
                        col.MinimumWidth = 50;
                    }
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(DataGridView_Autosize)); }
        }

        /// <summary>
        /// Each UI change goes through InvokeIfRequired. Only the loading, empty and, in select
        /// mode, selected-revision properties are acted on, and any other name is ignored.
        /// </summary>
        private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            HistoryFormModel model;
            try
            {
                model = sender as HistoryFormModel;
                if (model == null)
                {
                    return;
                }
                switch (e.PropertyName)
                {
                    case nameof(HistoryFormModel.IsLoadingHistory):
                        this.InvokeIfRequired(_ => { this.progressHistory.Visible = model.IsLoadingHistory; this.pnlHistoryLoading.Visible = model.IsLoadingHistory; }, () => { });
                        break;
                    case nameof(HistoryFormModel.IsLoadingFiles):
                        this.InvokeIfRequired(_ => { this.progressFiles.Visible = model.IsLoadingFiles; this.pnlFilesLoading.Visible = model.IsLoadingFiles; }, () => { });
                        break;
                    case nameof(HistoryFormModel.IsEmpty):
                        this.InvokeIfRequired(_ => this.lblGridEmpty.Visible = model.IsEmpty, () => { });
                        break;
                }
                // For example, revision Id "abc123" gives "&Select abc123", shown as "Select
                // abc123" with S as its mnemonic. Focus then moves to the button so the selection
                // can be confirmed straight away.
                if (model.IsSelectRevisionMode && e.PropertyName == nameof(HistoryFormModel.SelectedRevision))
                {
                    this.InvokeIfRequired(_ =>
                    {
                        if (model.SelectedRevision == null)
                        {
                            btnSave.Text = "No Selection";
                            btnSave.Enabled = false;
                        }
                        else
                        {
                            btnSave.Text = "&Select " + model.SelectedRevision.Id;
                            btnSave.Enabled = true;
                            this.ActiveControl = btnSave;
                        }
                    }, () => { });
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(Model_PropertyChanged)); }
        }

        /// <summary>
        /// Any close without an explicit OK, such as the close box, reports Cancel. In select mode
        /// GetRevision then treats it as a cancellation.
        /// </summary>
        private void HistoryForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(HistoryForm_FormClosing)); }
        }

        /// <summary>
        /// Escape closes the form: Cancel in select mode, OK when browsing. Returning true consumes
        /// the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (keyData == Keys.Escape)
                {
                    DialogResult = _model.IsSelectRevisionMode ? DialogResult.Cancel : DialogResult.OK;
                    Close();
                    return true;
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(ProcessCmdKey), null, true); }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// This explicit OK is what lets GetRevision go on to fetch the selected revision.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(btnSave_Click), null, true); }
        }

        /// <summary>
        /// Loads the first 100 entries once the form is visible. RowCount is set only after a
        /// successful load, so the grid never asks for rows beyond FilteredHistory.
        /// </summary>
        private async void HistoryForm_Shown(object sender, EventArgs e)
        {
            try
            {
                if (gridHistory.VirtualMode)
                {
                    var history = await _model.LoadHistory(100);
                    if (history.IsSuccessful)
                    {
                        gridHistory.RowCount = _model.FilteredHistory.Count;
                    }
                }
                else
                {
                    await _model.LoadHistory(100);// No count to worry about
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(HistoryForm_Shown), null, true); }
        }

        private void lblEmpty_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Raises StartCommit without a null check. Both static entry points subscribe
                // before the form is shown.
                this.StartCommit(this, new EventArgs());
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(lblEmpty_LinkClicked), null, true); }
        }

        /// <summary>
        /// Diffs the selected file between the selected revision and the previous one. The previous
        /// Id is null when there is no previous revision. Cancellations are not logged.
        /// </summary>
        private async void gridFiles_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (_model.SelectedRevision == null || _model.SelectedFile == null)
                {
                    return;
                }

                await _model.Diff(_model.SelectedFile, _model.SelectedRevision.Id, _model.PreviousRevision?.Id);
            }
            catch (Exception ex) when (!ex.IsCancellation()) { ExceptionHandler.Log(ex, nameof(gridFiles_CellDoubleClick), null, true); }
        }

        private void gridHistory_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Shouldn't hit any of these. Need to listen for them, though, or the app will just exit when you say "guess it's a bug".
            ExceptionHandler.Warn(e.Exception, nameof(gridHistory_DataError));
        }

        private void gridFiles_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Shouldn't hit any of these. Need to listen for them, though, or the app will just exit when you say "guess it's a bug".
            ExceptionHandler.Warn(e.Exception, nameof(gridFiles_DataError));
        }

        /// <summary>
        /// Value requests for the virtual grid. The value is assigned before the first await, so
        /// the grid receives it synchronously. The row check returns null for rows a shrinking
        /// filter has removed. If anything throws, the handler unsubscribes itself, leaving cells
        /// blank and stopping further chunk loads.
        /// </summary>
        private async void GridHistory_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (!(sender is DataGridView dgv))
            {
                return;
            }

            try
            {
                var entry = _model.FilteredHistory.Count > e.RowIndex ? _model.FilteredHistory[e.RowIndex] : null;
                if (entry != null && dgv.Columns.Count > e.ColumnIndex)
                {
                    // DataGridViewCellValueEventArgs is a class, so p refers to the same object
                    // and setting p.Value sets e.Value.
                    var p = e;
                    // For example, the message " Fix\nbug\t1 " becomes "Fix / bug    1", keeping
                    // each row on one line.
                    p.Value = dgv.Columns[e.ColumnIndex].Name switch
                    {
                        "Id" => entry.Id,
                        "Date" => entry.Date,
                        "Author" => entry.Author,
                        "Message" => entry.Message?.Trim().Replace("\n", " / ").Replace("\t", "    "),
                        _ => null,
                    };
                }
                else
                {
                    e.Value = null;
                }
                // Loads more only when the last row is requested within two screens of the
                // viewport. Example: 100 rows, first displayed row 80, 20 visible: row 99 is at
                // most 80 + 40, so the next 100 are fetched.
                if (!_model.IsEverythingLoaded && e.RowIndex == dgv.RowCount - 1 && e.RowIndex <= dgv.FirstDisplayedScrollingRowIndex + dgv.DisplayedRowCount(true) * 2)
                {
                    // Try to load the next chunk of history.
                    var result = await _model.LoadHistory(100);
                    if (result.IsSuccessful)
                    {
                        // Update the grid size. DO THIS ONLY AFTER the rows are available in the model.
                        dgv.RowCount = _model.FilteredHistory.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Scroll", null, true);
                dgv.CellValueNeeded -= GridHistory_CellValueNeeded;
            }
        }

        private void txtScript_KeyDown(object sender, KeyEventArgs e)
        {
            // Adds Ctrl+A select-all to the read-only script box.
            txtScript.SelectAllOnCtrlA(e);
        }

        /// <summary>
        /// Detects a drag gesture on the tab strip. The first move with the left button records the
        /// origin, and later moves start the drag once the squared distance exceeds 400, i.e. more
        /// than 20 px.
        /// </summary>
        private void tabs_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (sender is TabControl tc)
                {
                    if (!_tabClickStartPosition.HasValue)
                    {
                        _tabClickStartPosition = e.Location;
                        return;
                    }

                    else
                    {
                        int deltaX = _tabClickStartPosition.Value.X - e.X;
                        int deltaY = _tabClickStartPosition.Value.Y - e.Y;

                        // Use Pythagorean theorem.
                        int distance = (deltaX * deltaX) + (deltaY * deltaY);

                        // For example, a move of (15, 15) gives 225 + 225 = 450, which is over
                        // 400, so the drag starts. A move of (10, 10) gives 200 and keeps waiting.
                        if (distance > 400)
                        {
                            // Begin dragging
                            tc.DoDragDrop(tc.SelectedTab, DragDropEffects.Move);

                            // Reset after drag starts
                            _tabClickStartPosition = null;
                            return;
                        }
                        return;
                    }
                }
            }
            // Any move without the left button held ends the gesture, so the next press starts
            // from a fresh origin.
            _tabClickStartPosition = null; // Reset when the left button isn't held over the tabs
        }

        /// <summary>
        /// Turns off the default drag cursors so the SizeAll cursor set in tabs_QueryContinueDrag
        /// stays visible.
        /// </summary>
        private void tabs_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            //Use custom cursor effect to indicate it's dragged here.
            e.UseDefaultCursors = false;;
        }

        /// <summary>
        /// While the left button is held, the drag continues with a SizeAll cursor. On release the
        /// drag is cancelled, and the selected tab is popped out at the mouse position instead of
        /// being dropped anywhere.
        /// </summary>
        private void tabs_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (!(sender is TabControl tc))
            {
                return;
            }

            if (MouseButtons == MouseButtons.Left)
            {
                e.Action = DragAction.Continue;
                this.Cursor = Cursors.SizeAll;
                return;
            }

            // Reset this on drag end.
            _tabClickStartPosition = null;
            e.Action = DragAction.Cancel;
            PopOpenTabInNewWindow(tc);
            this.Cursor = Cursors.Default;
        }

        private void btnOpenInNewWindow_Click(object sender, EventArgs e)
        {
            // Same result as dragging: the selected tab moves into its own window.
            PopOpenTabInNewWindow(tabs);
        }

        /// <summary>
        /// Moves the selected TabPage itself into a 600x600 tool window at the mouse position,
        /// since a control can only have one parent. The new TabControl's 1 px flat headers hide
        /// its tab strip. Closing the pop-out returns the page to the end of the original tab
        /// order.
        /// </summary>
        private void PopOpenTabInNewWindow(TabControl tcOrig)
        {
            var f = new Form
            {
                Size = new System.Drawing.Size(600, 600),
                StartPosition = FormStartPosition.Manual,
                Location = Control.MousePosition,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                Text = tcOrig.SelectedTab.Text,
                Icon = this.Icon,
            };

            var tc = new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new System.Drawing.Size(0, 1),
                SizeMode = TabSizeMode.Fixed,
            };
            // Adding the page here removes it from tcOrig, which may leave tcOrig empty for the
            // check below.
            tc.TabPages.Add(tcOrig.SelectedTab);

            f.Controls.Add(tc);
            f.ApplyTheme();

            // Hook up events to reattach tab when the new window closes and ensure the new window closes when this one closes.
            f.FormClosing += (sender, e) =>
            {
                // The page goes back only while the original tab control still exists.
                if (tcOrig != null && !tcOrig.IsDisposed && tc.SelectedTab != null)
                {
                    tcOrig.TabPages.Add(tc.SelectedTab);
                }
            };
            // Closing the history form also closes each window it popped out, and that close in
            // turn returns the page.
            this.FormClosing += (sender, e) =>
            {
                try
                {
                    if (f?.IsDisposed == false)
                    {
                        f.Close();
                    }
                }
                catch (Exception ex) { ExceptionHandler.Log(ex, "FormClosing"); }
            };

            // Owned by this form, so the pop-out stays above it.
            f.Show(this);

            // Turn off the diff pane to show that we're no longer active.
            if (tcOrig.TabCount == 0)
            {
                splitFiles.Panel2Collapsed = true;
                splitFiles.Panel2.Hide();
                tcOrig.ControlAdded += (sender, e) =>
                {
                    try
                    {
                        // Bring it back when either we return the tab or another gets added.
                        if (tcOrig.TabCount > 0)
                        {
                            splitFiles.Panel2Collapsed = false;
                            splitFiles.Panel2.Show();
                        }
                    }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "PopOpenTabInNewWindow.ControlAdded"); }
                };
            }
        }

        /// <summary>
        /// Returns null without a selected revision. Otherwise it pairs the revision Id with the
        /// script of the first primary file at that revision. First throws if Files holds no
        /// primary entry, and GetRevision catches and rethrows that exception.
        /// </summary>
        internal async Task<Revision> GetSelection()
        {
            return _model.SelectedRevision == null ? null : new Revision(_model.SelectedRevision, await _model.GetScriptAtRevision(_model.Files.First(x => x.IsPrimary()), _model.SelectedRevision.Id, true));
        }

        /// <summary>
        /// A right-click selects the row under the pointer and updates the model index before the
        /// context menu opens, so the menu acts on that row. RowIndex -1 is the header row and is
        /// ignored.
        /// </summary>
        private void gridFiles_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                // Select the row under the mouse when right-clicking (Issue 51)
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    gridFiles.ClearSelection();
                    gridFiles.Rows[e.RowIndex].Selected = true;
                    _model.SelectedFileIndex = e.RowIndex;
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(gridFiles_CellMouseDown)); }
        }

        /// <summary>
        /// The menu is suppressed unless both a file and a revision are selected.
        /// </summary>
        private void ctxFileItem_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_model.SelectedFile == null || _model.SelectedRevision == null)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Copies the entry's Path. A missing entry or an empty path copies nothing.
        /// </summary>
        private void ctxFileCopyName_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedExternalName = _model.SelectedFile;
                if (selectedExternalName == null)
                {
                    return;
                }

                var objName = selectedExternalName.Path;
                if (string.IsNullOrEmpty(objName))
                {
                    return;
                }

                Clipboard.SetText(objName);
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(ctxFileCopyName_Click)); }
        }

        /// <summary>
        /// Copies the entry's repoRelativePath. A missing entry or an empty path copies nothing.
        /// </summary>
        private void ctxFileCopyPath_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedExternalName = _model.SelectedFile;
                if (selectedExternalName == null)
                {
                    return;
                }

                var objName = selectedExternalName.repoRelativePath;
                if (string.IsNullOrEmpty(objName))
                {
                    return;
                }

                Clipboard.SetText(objName);
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, nameof(ctxFileCopyPath_Click)); }
        }

        /// <summary>
        /// Opens the cached script in a new query window. A null script means the selected file's
        /// content has not been loaded yet, so the user is told to select it first.
        /// </summary>
        private void ctxFileOpen_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedExternalName = _model.SelectedFile;
                var selectedExternalObject = _model.SelectedRevision;

                if (selectedExternalName == null || selectedExternalObject == null)
                {
                    return;
                }

                ApplicationLog.Trace("OpenStart", nameof(ctxFileOpen_Click));

                // For deleted files use the previous revision's script.
                var script = selectedExternalName.Operation == CommitOperation_Type.Delete ?
                    _model.PreviousRevisionSelectedFileScript :
                    _model.SelectedRevisionSelectedFileScript;

                if (script == null)
                {
                    // Cache miss, not ideal - but it happens. Tell the user.
                    Common.ShowErrorMessageBox("Script not loaded. Please select the file in the list to load it first.");
                    ApplicationLog.Error("OpenError", "Script not in cache");
                    return;
                }

                WelraVexContextMenu.CreateNewScriptWindow(script);
                ApplicationLog.Debug("OpenSuccess");
            }
            catch (Exception ex)
            {
                ApplicationLog.Error("OpenError", ex.Message);
                ExceptionHandler.Log(ex, nameof(ctxFileOpen_Click));
            }
        }

        /// <summary>
        /// Runs the same diff as a double-click, with start, success, cancel and error logging
        /// around it.
        /// </summary>
        private async void ctxFileDiff_Click(object sender, EventArgs e)
        {
            try
            {
                if (_model.SelectedFile == null || _model.SelectedRevision == null)
                {
                    return;
                }

                ApplicationLog.Trace("DiffStart", nameof(ctxFileDiff_Click));

                await _model.Diff(_model.SelectedFile, _model.SelectedRevision.Id, _model.PreviousRevision?.Id);

                ApplicationLog.Debug("DiffSuccess");
            }
            catch (Exception ex)
            {
                if (ex.IsCancellation())
                {
                    ApplicationLog.Trace("DiffCancel");
                    return;
                }

                ApplicationLog.Error("DiffError", ex.Message);
                ExceptionHandler.Log(ex, nameof(ctxFileDiff_Click));
            }
        }

        /// <summary>
        /// Filters the model and then resizes the virtual grid to the filtered count. Invalidate
        /// forces visible cells to be fetched again even when the row count is unchanged.
        /// Exceptions are logged here and never reach the timer or checkbox handlers.
        /// </summary>
        private async Task ApplySearchAsync()
        {
            try
            {
                await _model.ApplyHistoryFilterAsync(txtSearch.Text);
                if (gridHistory.VirtualMode)
                {
                    gridHistory.RowCount = _model.FilteredHistory.Count;
                    gridHistory.Invalidate();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ApplySearchAsync));
            }
        }

        /// <summary>
        /// Immutable pair of revision Id and script returned by GetRevision. Its explicit
        /// properties replace the positional ones and read private readonly fields initialised from
        /// the primary constructor parameters.
        /// </summary>
        internal record Revision(string Id, string Script)
        {
            private readonly string id = Id;
            private readonly string script = Script;

            /// <summary>
            /// Builds a Revision from a history LogEntry, taking only its Id.
            /// </summary>
            public Revision(HistoryFormModel.LogEntry log, string script)
                : this(log.Id, script)
            {
            }

            public string Id
            {
                get { return this.id; }
            }

            public string Script
            {
                get { return this.script; }
            }
        }
    }

}
