/*
 * Runs the modal dialog that links one database connection to a version-control location and edits
 * its scripting, static-data, schedule, Git and folder options. The constructor builds the
 * controls, wraps the given or loaded connection in a SettingsFormModel and binds most controls to
 * it, so most edits flow straight into the model. The day checkboxes, time picker, custom command
 * list and static-data table list are instead pushed into the model by handlers. Save and export
 * await the model while ToggleButtons disables the main buttons and then restores them. A Search
 * tab builds an index of labelled controls from this form and a GlobalSettingsForm on first visit
 * and fuzzy-matches typed text against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FuzzySharp;
using Ookii.Dialogs.WinForms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Utils.Toasts;
using static WelraVex.Utils.Toasts.Logic;
using WelraVex.VCS;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using DialogResult = System.Windows.Forms.DialogResult;
using Form = System.Windows.Forms.Form;
using InvalidCastException = System.InvalidCastException;
using Label = System.Windows.Forms.Label;
using ListBox = System.Windows.Forms.ListBox;
using ListView = System.Windows.Forms.ListView;

namespace WelraVex.Forms
{
    /// <summary>
    /// The dialog closes with OK after a successful save, Cancel from the cancel button, or the
    /// second dialog's result after an import.
    /// </summary>
    internal class SettingsForm : Form
    {
        #region Private Fields

        /// <summary>
        /// View model that holds the editable state; the bindings in BindModel and most handlers
        /// read or write it.
        /// </summary>
        private readonly SettingsFormModel _model;
        private readonly Notification _notification;
        /// <summary>
        /// Started in the constructor; its elapsed time goes into the cancel, save-success and
        /// save-failure log entries as the time spent on setup.
        /// </summary>
        private readonly Stopwatch _userSetupTimer;
        /// <summary>
        /// Required context, passed to the model, to the log entries and to the second dialog
        /// opened by import.
        /// </summary>
        private readonly DatabaseContext _dbCtx;
        /// <summary>
        /// Control that had focus when ToggleButtons disabled the buttons; it gets focus back and
        /// is cleared on re-enable, with cmbPath used when it is null.
        /// </summary>
        private Control hadFocus;
        /// <summary>
        /// Search index, null until the Search tab is first selected; ControlSearch_BuildIndex
        /// fills it once and reuses it afterwards.
        /// </summary>
        private List<Control> _controlIndex;

        /// <summary>
        /// ListView column width values: -1 sizes a column to its longest item, and -2 sizes it to
        /// its header or, for the last column, stretches it across the remaining width.
        /// </summary>
        private const int AUTOSIZE_COLUMN_MAGIC_NUMBER = -1;
        private const int AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER = -2;

        #endregion

        #region Constructor

        /// <summary>
        /// A caller can pass a connection in `loaded`, as the import path does; when it is null,
        /// the connection saved for dbCtx is loaded. The model must exist before BindModel runs,
        /// and remove and export are enabled only when the model reports a loaded connection. Any
        /// failure is logged and the cancel handler is called with null arguments to close the
        /// form.
        /// </summary>
        public SettingsForm(DatabaseContext dbCtx, ConnectionInfo loaded = null)
        {
            try
            {
                _dbCtx = dbCtx.ThrowIfNull(nameof(dbCtx));
                _notification = new Notification(this);
                InitializeComponent();
                // Resets the edition label to a regular font and the system text colour before
                // ApplyTheme runs.
                lblEdition.Font = new Font(lblEdition.Font, FontStyle.Regular);
                lblEdition.ForeColor = SystemColors.ControlText;

                this.ApplyTheme();
                _notification.NotifyOfEvents();
                ApplicationLog.Trace("ConnSettingsOpen",
                    LogPropertyFactory.OperationStart(VersionControlSystem.VCS_Type.Unknown, _dbCtx));
                _userSetupTimer = Stopwatch.StartNew();

                _model = new SettingsFormModel(dbCtx, loaded ?? ConnectionInfo.Load(dbCtx));
                BindModel();
                btnRemoveConnection.Enabled = _model.IsLoaded;
                btnConnectionExport.Enabled = _model.IsLoaded;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm) + ".Constructor");
                btnCancel_Click(null, null);
            }
        }

        #endregion

        #region Data Binding / View Model

        /// <summary>
        /// Connects controls to _model in one pass. Most bindings use OnPropertyChanged, so the
        /// model updates on every keystroke or click rather than when the control loses focus. It
        /// runs once, from the constructor, after the model exists; a second call would attach
        /// every event handler twice.
        /// </summary>
        private void BindModel()
        {
            txtServer.DataBindings.Add(nameof(txtServer.Text), _model, nameof(SettingsFormModel.Server),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            txtDatabase.DataBindings.Add(nameof(txtDatabase.Text), _model, nameof(SettingsFormModel.Database),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            lblEdition.DataBindings.Add(nameof(Label.Text), _model, nameof(SettingsFormModel.ServerEdition),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            // BindComboBox receives the combo, a getter for the bound property and the list of
            // choices; cmbPath's placeholder is bound separately below.
            _model.BindComboBox(cmbPath, () => _model.VersionControlUrl, _model.VersionControlUrls);
            cmbPath.DataBindings.Add(nameof(cmbPath.Placeholder), _model, nameof(SettingsFormModel.PathPlaceholder),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            lblSchemaPath.DataBindings.Add(nameof(lblSchemaPath.Text), _model,
                nameof(SettingsFormModel.SchemaFolderPath),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            // A tooltip cannot be data-bound, so it is set once below and refreshed here whenever
            // SchemaFolderPath changes. The label uses AutoEllipsis, so the tooltip is where a
            // long path can be read in full.
            _model.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(_model.SchemaFolderPath))
                    toolTip.SetToolTip(lblSchemaPath, _model.SchemaFolderPath);
            };
            toolTip.SetToolTip(lblSchemaPath, _model.SchemaFolderPath);
            // Each of the four radio buttons is tied to the same Type property with the VCS_Type
            // value it stands for.
            _model.BindRadioButtonToModel(rdoGit, nameof(_model.Type), () => _model.Type,
                VersionControlSystem.VCS_Type.Git);
            _model.BindRadioButtonToModel(rdoSubversion, nameof(_model.Type), () => _model.Type,
                VersionControlSystem.VCS_Type.Subversion);
            _model.BindRadioButtonToModel(rdoTfvc, nameof(_model.Type), () => _model.Type,
                VersionControlSystem.VCS_Type.TFS);
            _model.BindRadioButtonToModel(rdoFolder, nameof(_model.Type), () => _model.Type,
                VersionControlSystem.VCS_Type.Folder);
            // Presets show and store their Args text; the final lambda builds a preset whose Name
            // and Args are both the given string.
            _model.BindComboBox(cmbFolderAfterSaveCommand, () => _model.ExecuteAfterCommit,
                _model.AfterSavePresets,
                nameof(TextPreset.Args), nameof(TextPreset.Args), null,
                s => new TextPreset {Name = s, Args = s});
            // The folder-options panel shows only while Type is Folder, and the advanced panel
            // only while IsAdvancedShown is true. Because the form autosizes with GrowAndShrink,
            // toggling the advanced panel resizes the dialog.
            _model.BindVisibleToModel(pnlRepoOptionsFolder, () => _model.Type, VersionControlSystem.VCS_Type.Folder);
            _model.BindVisibleToModel(panelAdvanced, () => _model.IsAdvancedShown, true);
            // chkAdvanced is drawn as a button, and both its caption and its checked state come
            // from the model, so clicking it flips IsAdvancedShown and the caption follows.
            chkAdvanced.DataBindings.Add(nameof(chkAdvanced.Text), _model, nameof(SettingsFormModel.AdvancedButtonText),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            chkAdvanced.DataBindings.Add(nameof(chkAdvanced.Checked), _model, nameof(SettingsFormModel.IsAdvancedShown),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            chkEnableOAuth.DataBindings.Add(nameof(chkEnableOAuth.Checked), _model,
                nameof(SettingsFormModel.EnableOAuth),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            chkIncludeRootDirectoryInPath.DataBindings.Add(nameof(chkIncludeRootDirectoryInPath.Checked), _model,
                nameof(SettingsFormModel.IncludeRootDirectoryInPath),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            // The root-directory combo is enabled only while IncludeRootDirectoryInPath is true.
            _model.BindEnabledToModel(cmbRootDirectory, () => _model.IncludeRootDirectoryInPath, true);
            _model.BindComboBox(cmbRootDirectory, () => _model.RootDirectory, _model.RootDirectories);
            // Each AddBoundListViewItem call passes the list, a caption, the model flag it mirrors
            // and tooltip text; the list has checkboxes and item tooltips turned on, and rows
            // follow call order.
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include server name and instance name in path",
                () => _model.IncludeServerNameInPath,
                "Check this if you want to separate SQL saved from " +
                "multiple servers into the same repo.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include database name in path",
                () => _model.IncludeDatabaseNameInPath,
                "Check this if you want to be able to save multiple " +
                "different databases in the same repo.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Put schema name in file name instead of path",
                () => _model.PutSchemaInFileName,
                "When checked, the schema will be a folder in the path hierarchy " +
                "(e.g. /AdventureWorks/dbo/Tables/Suppliers.sql)\r\n" +
                "When unchecked, the schema will be prepended to the file name " +
                "(e.g. /AdventureWorks/Tables/dbo.Suppliers.sql)");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Pluralize folder names",
                () => _model.PathPluralizeFolderName,
                "If checked, folder names will be pluralized (e.g. /AdventureWorks/Tables/Suppliers.sql)");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Combine functions into a single folder",
                () => _model.PathCombineFunctions,
                "If checked, both scalar- and table-valued functions will be saved to a single Function folder");

            _model.AddBoundListViewItem(lstScriptingOptions,
                "Nest user-defined types under a single Type(s) folder",
                () => _model.PathTypesFolder,
                "If checked, a Type(s) folder will contain subfolders for user-defined data and table types");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Put both kinds of user-defined types in UDDT folder",
                () => _model.PathTypesBothInDataTypeFolder,
                "For compatibility with some legacy software, place table types " +
                "in data type folder");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Procedure folder variant: \"Stored Procedure\"",
                () => _model.PathVariantFolderNameForProcedures,
                "If checked, stored procedures will be saved to a folder named \"Stored Procedure\" " +
                "instead of \"Procedure\"");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "SqlAssembly folder variant: \"Assembly\"",
                () => _model.PathVariantFolderNameForAssemblies,
                "If checked, assemblies will be saved to a folder named \"Assembly\" " +
                "instead of \"SqlAssembly\"");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "DdlTrigger folder variant: \"Database Trigger\"",
                () => _model.PathVariantFolderNameForDdlTriggers,
                "If checked, DDL Triggers will be saved to a folder named \"Database Trigger\" " +
                "instead of \"DdlTrigger\"");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Prepend script with header comment",
                () => _model.IncludeScriptHeader,
                "If checked, a header comment will be added to the top of each script file with information " +
                "about the object. Improves deleted item detection performance.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include batch separators (GO)",
                () => _model.IncludeBatchSeparators,
                "Adds GO statements between SQL batches.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Use CREATE OR ALTER where possible",
                () => _model.UseCreateOrAlter,
                "Uses CREATE OR ALTER for procedures, views, functions, and triggers. Requires SQL Server 2016 SP1 or later.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include security objects in full-database commit",
                () => _model.IncludeSecurityObjects,
                "When checked, full-database commits will include database users, roles, schemas, " +
                "security policies, and permissions under a Security folder.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include permissions on security principal scripts",
                () => _model.ScriptPermissionsOnPrincipals,
                "When checked, GRANT/DENY/REVOKE statements appear on user and role scripts.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include role memberships on user scripts",
                () => _model.ScriptRoleMembershipsOnUsers,
                "When checked, ALTER ROLE ADD MEMBER statements appear on user scripts.");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include permissions on object scripts",
                () => _model.ScriptPermissionsOnObjects,
                "When checked, object-level GRANT/DENY/REVOKE statements are appended to each object's script file. " +
                "(Red Gate compatibility)");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Include role memberships on role scripts",
                () => _model.ScriptRoleMembershipsOnRoles,
                "When checked, ALTER ROLE ADD MEMBER statements appear on role scripts and " +
                "fixed roles with members are included. (Red Gate compatibility)");
            _model.AddBoundListViewItem(lstScriptingOptions,
                "Security policies in top-level folder",
                () => _model.SecurityPoliciesTopLevelFolder,
                "When checked, security policies are placed in a top-level \"Security Policies\" folder " +
                "instead of \"Security\\Policies\". (Red Gate compatibility)");
            // Runs after the last row is added so the single column fits the longest caption.
            lstScriptingOptions.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);

            // static data tab
            gridStaticData.AutoGenerateColumns = false;
            // Columns are not generated automatically, so only the designer's Table column, whose
            // DataPropertyName is Table, is shown.
            gridStaticData.DataSource = _model.StaticDataTables;
            // The lambdas adapt Click to the parameterless add and remove methods further down.
            btnStaticDataAdd.Click += (s, e) => AddStaticDataTable();
            btnStaticDataRemove.Click += (s, e) => RemoveStaticDataTable();
            _model.BindComboBox(cmbStaticDataFolder, () => _model.StaticDataFolderName, _model.StaticDataFolderNames);
            // The format combo gets a formatter for its entries, and the Format handler below maps
            // each enum value to display text through the same FormatStaticDataScriptFormat. Items
            // of any other type keep their default text.
            _model.BindComboBox(cmbStaticDataFormat, () => _model.StaticDataScriptFormat,
                _model.StaticDataScriptFormatValues,
                null, null, f => _model.FormatStaticDataScriptFormat(f));
            cmbStaticDataFormat.Format += (s, e) =>
            {
                if (e.ListItem is ConnectionInfo.StaticDataScriptFormat_Type format)
                    e.Value = _model.FormatStaticDataScriptFormat(format);
            };

            // schedule tab
            chkScheduledCommitsEnabled.DataBindings.Add(nameof(chkScheduledCommitsEnabled.Checked), _model,
                nameof(SettingsFormModel.ScheduledCommitsEnabled), false,
                DataSourceUpdateMode.OnPropertyChanged);
            // The enable switch and the day boxes are kept in step by hand rather than by binding;
            // each day handler passes its own DayOfWeek and the sender.
            chkScheduledCommitsEnabled.CheckedChanged += (s, e) => UpdateScheduledCommitsEnabled();
            chkMonday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Monday, (CheckBox)s);
            chkTuesday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Tuesday, (CheckBox)s);
            chkWednesday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Wednesday, (CheckBox)s);
            chkThursday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Thursday, (CheckBox)s);
            chkFriday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Friday, (CheckBox)s);
            chkSaturday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Saturday, (CheckBox)s);
            chkSunday.CheckedChanged += (s, e) => UpdateDayCheckbox(DayOfWeek.Sunday, (CheckBox)s);

            chkRunMissedCommits.DataBindings.Add(nameof(chkRunMissedCommits.Checked), _model,
                nameof(SettingsFormModel.RunMissedScheduledCommits), false,
                DataSourceUpdateMode.OnPropertyChanged);
            chkKeepDialogOpen.DataBindings.Add(nameof(chkKeepDialogOpen.Checked), _model,
                nameof(SettingsFormModel.KeepScheduledCommitDialogOpen), false,
                DataSourceUpdateMode.OnPropertyChanged);

            // CheckedChanged fires only when the value changes, so this call sets the groups'
            // enabled state for the initial value.
            UpdateScheduledCommitsEnabled();

            // git only tab
            _model.BindVisibleToModel(txtBranch, () => _model.Type, VersionControlSystem.VCS_Type.Git);
            // The branch box and its label are visible only for Git.
            _model.BindVisibleToModel(lblBranch, () => _model.Type, VersionControlSystem.VCS_Type.Git);
            txtBranch.DataBindings.Add(nameof(txtBranch.Text), _model, nameof(SettingsFormModel.Branch),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            chkGitAuthorAutodetect.DataBindings.Add(nameof(chkGitAuthorAutodetect.Checked), _model,
                nameof(SettingsFormModel.AuthorAutodetect),
                false,
                DataSourceUpdateMode.OnPropertyChanged);
            txtGitAuthorEmail.DataBindings.Add(nameof(txtGitAuthorEmail.Text), _model,
                nameof(SettingsFormModel.AuthorEmail), false, DataSourceUpdateMode.OnPropertyChanged);
            txtGitAuthorName.DataBindings.Add(nameof(txtGitAuthorName.Text), _model,
                nameof(SettingsFormModel.AuthorName), false, DataSourceUpdateMode.OnPropertyChanged);
            // The author fields and their labels are enabled only while autodetect is off, which
            // is the bound value false.
            _model.BindEnabledToModel(txtGitAuthorEmail, () => _model.AuthorAutodetect, false);
            _model.BindEnabledToModel(txtGitAuthorName, () => _model.AuthorAutodetect, false);
            _model.BindEnabledToModel(lblGitAuthorEmail, () => _model.AuthorAutodetect, false);
            _model.BindEnabledToModel(lblGitAuthorName, () => _model.AuthorAutodetect, false);

            // folder only tab
            chkCommandAutoclose.DataBindings.Add(nameof(chkCommandAutoclose.Checked), _model,
                nameof(SettingsFormModel.AutoCloseCommandWindow), false,
                DataSourceUpdateMode.OnPropertyChanged);
            // The list box shows CustomCommands directly; the add, edit and remove handlers change
            // that collection, not the list box items.
            lstCustomCommands.DataSource = _model.CustomCommands;

            // bottom panel
            btnSave.DataBindings.Add(nameof(btnSave.Enabled), _model, nameof(SettingsFormModel.IsSaveEnabled));
        }

        #endregion


        /// <summary>
        /// Disabling saves each listed control's Enabled value in its Tag and moves focus to
        /// btnCancel. Enabling turns back on only the controls whose Tag is true, so a control that
        /// was already off, such as export with no loaded connection, stays off. Calls must pair
        /// false then true, because enabling reads the Tags that disabling wrote. Exceptions are
        /// logged.
        /// </summary>
        private void ToggleButtons(bool enabled)
        {
            try
            {
                var buttons = new List<Control>
                {
                    btnSave, chkAdvanced, cmbPath, btnConnectionExport, btnConnectionImport
                };
                if (!enabled)
                {
                    // Remembered so focus can return to where the user was.
                    hadFocus = ActiveControl;
                    btnCancel.Focus();
                    foreach (var b in buttons)
                    {
                        b.Tag = b.Enabled;
                        b.Enabled = false;
                    }
                }
                else
                {
                    foreach (var b in buttons)
                        try
                        {
                            // A Tag holding some other type throws InvalidCastException, which
                            // leaves that control as it is.
                            if ((bool)b.Tag)
                                b.Enabled = true;
                        }
                        catch (InvalidCastException)
                        {
                            // nothing
                        }

                    (hadFocus ?? cmbPath).Focus();
                    hadFocus = null;
                    // Makes btnSave the button that Enter presses again.
                    AcceptButton = btnSave;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm) + "." + nameof(ToggleButtons));
            }
        }

        /// <summary>
        /// This is also the form's CancelButton, so Esc reaches it, and the constructor calls it
        /// with null arguments after a failure. It logs the elapsed setup time and the selected
        /// type, then closes with DialogResult.Cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("ConnSettingsCancel",
                    LogPropertyFactory.ConnectionSetup(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx));
                Close();
                DialogResult = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm) + "." + nameof(btnCancel_Click));
            }
        }

        /// <summary>
        /// The whole form is disabled during the await so no edit can change the model while Save
        /// runs. A non-null result from Save counts as success, which logs, sets OK and closes the
        /// dialog. On failure the dialog stays open and a warning is logged. The finally block
        /// restores the buttons on every path, including after an exception.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                ToggleButtons(false);
                Enabled = false;
                var success = await _model.Save(this) != null;
                Enabled = true;
                if (success)
                {
                    ApplicationLog.Debug("ConnSettingsSaveSuccess",
                        LogPropertyFactory.ConnectionSetup(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx));
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    ApplicationLog.Warn("ConnSettingsSaveFail",
                        LogPropertyFactory.ConnectionSetup(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx,
                            "conn"));
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm) + "." + nameof(btnSave_Click));
            }
            finally
            {
                ToggleButtons(true);
            }
        }

        /// <summary>
        /// Reads the type from the model, not from the radio buttons.
        /// </summary>
        private VersionControlSystem.VCS_Type GetSelectedType()
        {
            return _model.Type;
        }

        private static bool ValidRepoPath(string path, VersionControlSystem.VCS_Type type,
            ConnectionInfo.Protocol_Type protocol)
        {
            return Uri.TryCreate(path, UriKind.Absolute, out _);
        }

        /// <summary>
        /// Always returns HTTPS.
        /// </summary>
        private ConnectionInfo.Protocol_Type GetSelectedProtocol()
        {
            return ConnectionInfo.Protocol_Type.HTTPS;
        }

        /// <summary>
        /// Copies the stored schedule into the day checkboxes and the time picker; each change
        /// fires the handlers attached in BindModel, which write the value back into the model. It
        /// then wires the after-save combo's dropdown handlers to the preset list, adds a tooltip
        /// listing the command variables, and asks Notify to show anything registered for the
        /// settings-open trigger.
        /// </summary>
        private void SettingsForm_Load(object sender, EventArgs e)
        {
            try
            {
                chkMonday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Monday);
                chkTuesday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Tuesday);
                chkWednesday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Wednesday);
                chkThursday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Thursday);
                chkFriday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Friday);
                chkSaturday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Saturday);
                chkSunday.Checked = _model.ScheduledCommitDays.Contains(DayOfWeek.Sunday);
                // Today's date plus the stored TimeSpan, so 14:30 becomes today at 14:30; only the
                // time part is shown and read back.
                timeScheduledCommit.Value = DateTime.Today.Add(_model.ScheduledCommitTime);
                cmbFolderAfterSaveCommand.DropDown += (b, c) =>
                {
                    try
                    {
                        ((ComboBox)b).ComboBoxDropDownHandler(_model.AfterSavePresets, string.Empty);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "DropDown");
                    }
                };
                cmbFolderAfterSaveCommand.DropDownClosed += (g, h) =>
                {
                    try
                    {
                        ((ComboBox)g).ComboBoxDropDownClosedHandler();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "DropDownClosed");
                    }
                };
                // A separate ToolTip instance, not the designer's toolTip.
                var tip = new ToolTip();
                tip.SetToolTip(cmbFolderAfterSaveCommand, "Variables: %dbpath %rootdir %message");

                Notify.ShowIfAvailable(TriggerEventType.DbConnectSettingsOpen);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm_Load));
            }
        }

        /// <summary>
        /// Awaits the model's credential clearing, passing this form; failures are logged.
        /// </summary>
        private async void btnClearCredentials_Click(object sender, EventArgs e)
        {
            try
            {
                await _model.ClearCredentialsAsync(this);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnClearCredentials_Click));
            }
        }

        /// <summary>
        /// After the model removes the connection, the button is disabled and the form closes; this
        /// handler sets no DialogResult.
        /// </summary>
        private void btnRemoveConnection_Click(object sender, EventArgs e)
        {
            try
            {
                _model.RemoveConnection();
                btnRemoveConnection.Enabled = false;
                Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnRemoveConnection_Click));
            }
        }

        /// <summary>
        /// A new command is appended only when the dialog returns OK; the list is then focused and
        /// its last entry selected.
        /// </summary>
        private void btnCommandAdd_Click(object sender, EventArgs e)
        {
            try
            {
                var newDialog = new CustomCommandForm();
                if (newDialog.ShowDialog(this) == DialogResult.OK)
                    _model.CustomCommands.Add(newDialog.Command);
                lstCustomCommands.Select();
                lstCustomCommands.SelectedIndex = lstCustomCommands.Items.Count - 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnCommandAdd_Click));
            }
        }

        /// <summary>
        /// Acts only when exactly one entry is selected, removing the model item at that index.
        /// </summary>
        private void btnCommandRemove_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstCustomCommands.SelectedIndices.Count == 1)
                    _model.CustomCommands.Remove(_model.CustomCommands[lstCustomCommands.SelectedIndices[0]]);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnCommandRemove_Click));
            }
        }

        /// <summary>
        /// This is also the list box's DoubleClick handler, and it does nothing when no entry is
        /// selected (index -1). The edited command replaces the entry at the same index only on OK.
        /// </summary>
        private void btnCommandEdit_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstCustomCommands.SelectedIndex == -1)
                    return;
                var newDialog = new CustomCommandForm((ConnectionInfo.CustomCommand)lstCustomCommands.SelectedItem);
                if (newDialog.ShowDialog(this) == DialogResult.OK)
                    _model.CustomCommands[lstCustomCommands.SelectedIndex] = newDialog.Command;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnCommandEdit_Click));
            }
        }

        /// <summary>
        /// Every tab switch is logged by tab name. Opening Search stretches its last column and
        /// builds the search index the first time.
        /// </summary>
        private void advTabPanel_Selected(object sender, TabControlEventArgs e)
        {
            try
            {
                ApplicationLog.Trace("ConSettingsAdvTab", e.TabPage.Name);
                if (e.TabPage == advTabSearch)
                {
                    lstSearchResults.Columns[3].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
                    ControlSearch_BuildIndex();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(advTabPanel_Selected));
            }
        }

        /// <summary>
        /// Edit and remove are usable only while an entry is selected.
        /// </summary>
        private void lstCustomCommands_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                btnCommandEdit.Enabled = btnCommandRemove.Enabled = lstCustomCommands.SelectedIndex > -1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(lstCustomCommands_SelectedIndexChanged));
            }
        }


        /// <summary>
        /// Builds the index once. It collects every descendant control of this form and of a new
        /// GlobalSettingsForm, keeps Labels, GroupBoxes, Buttons, RadioButtons and CheckBoxes, and
        /// then drops texts unlikely to name a setting. For example, the button Disconnect from
        /// Version Control (32 characters, counting the &amp; marker) stays and Add New (7) goes;
        /// the label Server: (7) stays and Time: (5) goes.
        /// </summary>
        private void ControlSearch_BuildIndex()
        {
            if (_controlIndex != null)
                return;
            _controlIndex = new List<Control>();
            _controlIndex.AddRange(this.Descendants<Control>().ToList());
            _controlIndex.AddRange(new GlobalSettingsForm().Descendants<Control>().ToList());
            _controlIndex.RemoveAll(x => !(x is Label
                                           || x is GroupBox
                                           || x is Button
                                           || x is RadioButton
                                           || x is CheckBox));
            // These are exact type checks, so subclasses of Button or Label escape the length
            // rules: buttons under 20 characters drop, and labels outside 6 to 20 characters drop.
            _controlIndex.RemoveAll(x => typeof(Button) == x.GetType() && x.Text.Length < 20);
            _controlIndex.RemoveAll(x => typeof(Label) == x.GetType() && (x.Text.Length > 20 || x.Text.Length < 6));
            // Drops texts containing e.g. in any letter case, then any text with << or >>, such as
            // the Advanced Options toggle.
            _controlIndex.RemoveAll(x => x.Text.IndexOf("e.g.", StringComparison.OrdinalIgnoreCase) >= 0);
            _controlIndex.RemoveAll(x => x.Text.Contains("<<") || x.Text.Contains(">>"));
        }

        /// <summary>
        /// Enter in the search box runs the search and returns true so the key goes no further,
        /// which keeps it from reaching AcceptButton (btnSave) and saving.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (ActiveControl == txtSearch && keyData == Keys.Return)
                {
                    btnSearch_Click(null, null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ProcessCmdKey));
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Fuzzy-matches the search text against each indexed control's Text with a partial-ratio
        /// scorer and keeps the top five. The text box itself is the query, so the same x.Text
        /// selector reads its text. Each row holds the cleaned text, the owning window, tab page
        /// and group box, and keeps the control in Tag; the columns are resized after the rows are
        /// filled.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("SettingsSearch", txtSearch.Text);
                var results = FuzzySharp.Process.ExtractTop(txtSearch, _controlIndex,
                    x => x.Text,
                    FuzzySharp.SimilarityRatio.ScorerCache.Get<FuzzySharp.SimilarityRatio.Scorer.StrategySensitive.PartialRatioScorer>(),
                    5);
                lstSearchResults.Items.Clear();
                // One exact phrase shows a fixed reply in place of results and returns early.
                if (txtSearch.Text == "Open the pod bay doors")
                {
                    lstSearchResults.Items.Add(
                        new ListViewItem(new[] { "I’m sorry, Dave. I’m afraid I can’t do that." }));
                    lstSearchResults.Columns[0].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                    lstSearchResults.Columns[1].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                    lstSearchResults.Columns[2].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                    lstSearchResults.Columns[3].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
                    return;
                }

                foreach (var result in results)
                {
                    // Trailing colons and & markers are removed, so &Name: becomes Name. The
                    // window cell is Connect DB for this form, Settings for a GlobalSettingsForm,
                    // and empty otherwise. The tab and group cells are empty when no such ancestor
                    // exists.
                    var newItem = lstSearchResults.Items.Add(new ListViewItem(new[]
                    {
                        result.Value.Text.TrimEnd(':').Replace("&", ""),
                        result.Value.GetParentOfType<Form>() switch
                        {
                            SettingsForm _ => "Connect DB",
                            GlobalSettingsForm _ => "Settings",
                            _ => null
                        },
                        result.Value.GetParentOfType<TabPage>()?.Text,
                        result.Value.GetParentOfType<GroupBox>()?.Text
                    }));
                    newItem.Tag = result.Value;
                }

                lstSearchResults.Columns[0].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                lstSearchResults.Columns[1].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                lstSearchResults.Columns[2].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
                lstSearchResults.Columns[3].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnSearch_Click));
            }
        }

        /// <summary>
        /// Buttons stay disabled while the model exports and are restored in finally, even when the
        /// export throws.
        /// </summary>
        private async void btnConnectionExport_Click(object sender, EventArgs e)
        {
            try
            {
                ToggleButtons(false);
                await _model.Export(this);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(SettingsForm) + "." + nameof(btnConnectionExport_Click));
            }
            finally
            {
                ToggleButtons(true);
            }
        }

        /// <summary>
        /// A null import result leaves the dialog as it is. Otherwise a new SettingsForm is built
        /// around the imported connection and this form hides. When the new dialog closes, its
        /// DialogResult is copied here and this form closes too, so the caller gets the second
        /// dialog's outcome.
        /// </summary>
        private void btnConnectionImport_Click(object sender, EventArgs e)
        {
            var conn = _model.Import();
            if (conn == null)
                return;
            var newDialog = new SettingsForm(_dbCtx, conn);
            // when the new one is done, we should close us
            newDialog.FormClosed += (_, x) =>
            {
                DialogResult = newDialog.DialogResult;
                Close();
            };
            Hide();
            newDialog.ShowDialog(this);
        }

        /// <summary>
        /// Wired to ItemActivate, Click and DoubleClick; it only logs the first selected row's
        /// text, so a single click already records it.
        /// </summary>
        private void lstSearchResults_ItemActivate(object sender, EventArgs e)
        {
            try
            {
                if (lstSearchResults.SelectedItems.Count > 0)
                {
                    var result = lstSearchResults.SelectedItems[0];
                    ApplicationLog.Trace("SettingsSearchResultClick", result.Text);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(lstSearchResults_ItemActivate));
            }
        }

        /// <summary>
        /// Prompts with an input dialog prefilled with dbo.; cancel or blank input ends quietly.
        /// The input must split on '.' into exactly two parts: dbo.Orders gives schema dbo and
        /// table Orders, while Orders or a.b.c shows a message and adds nothing. Model errors are
        /// logged, not shown.
        /// </summary>
        private void AddStaticDataTable()
        {
            var dialog = new InputDialog
            {
                WindowTitle = "Add Static Data Table",
                MainInstruction = "Enter table name as schema.table",
                Input = "dbo."
            };

            if (dialog.ShowDialog(this) == DialogResult.Cancel)
                return;

            var inputText = dialog.Input;
            if (string.IsNullOrWhiteSpace(inputText))
                return;

            var parts = inputText.Split('.');
            if (parts.Length != 2)
            {
                MessageBox.Show("Format must be schema.table", "Invalid Table",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            try
            {
                _model.AddStaticDataTable(parts[0], parts[1]);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(AddStaticDataTable));
            }
        }

        /// <summary>
        /// Removes the table bound to the grid's current row; with no current row, or a row bound
        /// to another type, nothing happens.
        /// </summary>
        private void RemoveStaticDataTable()
        {
            if (gridStaticData.CurrentRow?.DataBoundItem is SettingsFormModel.StaticDataTable item)
                _model.RemoveStaticDataTable(item);
        }

        /// <summary>
        /// Both schedule groups are enabled only while the enable checkbox is checked.
        /// </summary>
        private void UpdateScheduledCommitsEnabled()
        {
            var enabled = chkScheduledCommitsEnabled.Checked;
            grpSchedule.Enabled = enabled;
            grpAdditionalOptions.Enabled = enabled;
        }

        /// <summary>
        /// Adds the day when checked and removes it when unchecked, keeping ScheduledCommitDays in
        /// step with the boxes.
        /// </summary>
        private void UpdateDayCheckbox(DayOfWeek day, CheckBox checkbox)
        {
            if (checkbox.Checked)
                _model.ScheduledCommitDays.Add(day);
            else
                _model.ScheduledCommitDays.Remove(day);
        }

        /// <summary>
        /// Only the time of day is kept; the picker's date part is dropped.
        /// </summary>
        private void timeScheduledCommit_ValueChanged(object sender, EventArgs e)
        {
            _model.ScheduledCommitTime = timeScheduledCommit.Value.TimeOfDay;
        }

        #region Designer Generated Code

        /// <summary>
        /// Holds designer components such as toolTip and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Label lblPath;
        private PlaceholderComboBox cmbPath;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblWillBe;
        private System.Windows.Forms.Label lblSchemaPath;
        private System.Windows.Forms.Label lblEdition;
        private System.Windows.Forms.Panel pnlRepoType;
        private System.Windows.Forms.RadioButton rdoGit;
        private System.Windows.Forms.RadioButton rdoSubversion;
        private System.Windows.Forms.RadioButton rdoTfvc;
        private System.Windows.Forms.Label lblType;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panelAdvanced;
        private System.Windows.Forms.RadioButton rdoFolder;
        private System.Windows.Forms.Panel pnlRepoOptionsFolder;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbFolderAfterSaveCommand;
        private System.Windows.Forms.CheckBox chkAdvanced;
        private System.Windows.Forms.Label lblDivider;
        private System.Windows.Forms.TabControl advTabPanel;
        private System.Windows.Forms.TabPage advTabFolder;
        private System.Windows.Forms.CheckBox chkCommandAutoclose;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnCommandEdit;
        private System.Windows.Forms.Button btnCommandRemove;
        private System.Windows.Forms.Button btnCommandAdd;
        private System.Windows.Forms.ListBox lstCustomCommands;
        private System.Windows.Forms.TabPage advTabScripting;
        private System.Windows.Forms.TabPage advTabConnection;
        private System.Windows.Forms.TableLayoutPanel tblConnection;
        private System.Windows.Forms.Panel pnlConnectionLeft;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btnRemoveConnection;
        private System.Windows.Forms.Button btnClearCredentials;
        private System.Windows.Forms.ComboBox cmbRootDirectory;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.TabPage advTabGit;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnConnectionImport;
        private PlaceholderTextBox txtBranch;
        private System.Windows.Forms.Label lblBranch;
        private System.Windows.Forms.Button btnConnectionExport;
        private System.Windows.Forms.CheckBox chkEnableOAuth;
        private System.Windows.Forms.GroupBox grpGitAuthor;
        private System.Windows.Forms.CheckBox chkGitAuthorAutodetect;
        private System.Windows.Forms.Label lblGitAuthorEmail;
        private System.Windows.Forms.TextBox txtGitAuthorEmail;
        private System.Windows.Forms.Label lblGitAuthorName;
        private System.Windows.Forms.TextBox txtGitAuthorName;
        private System.Windows.Forms.CheckBox chkIncludeRootDirectoryInPath;
        private System.Windows.Forms.ListView lstScriptingOptions;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TabPage advTabSearch;
        private System.Windows.Forms.Button btnSearch;
        private PlaceholderTextBox txtSearch;
        private System.Windows.Forms.Label lblSearch;
        private System.Windows.Forms.ListView lstSearchResults;
        private System.Windows.Forms.ColumnHeader chName;
        private System.Windows.Forms.ColumnHeader chTab;
        private System.Windows.Forms.ColumnHeader chWindow;
        private System.Windows.Forms.ColumnHeader chPanel;
        private System.Windows.Forms.TabPage advTabScheduledCommits;
        private System.Windows.Forms.CheckBox chkSunday;
        private System.Windows.Forms.CheckBox chkSaturday;
        private System.Windows.Forms.CheckBox chkFriday;
        private System.Windows.Forms.CheckBox chkThursday;
        private System.Windows.Forms.CheckBox chkWednesday;
        private System.Windows.Forms.CheckBox chkTuesday;
        private System.Windows.Forms.CheckBox chkMonday;
        private System.Windows.Forms.CheckBox chkKeepDialogOpen;
        private System.Windows.Forms.CheckBox chkRunMissedCommits;
        private System.Windows.Forms.DateTimePicker timeScheduledCommit;
        private System.Windows.Forms.Label lblScheduledTime;
        private System.Windows.Forms.GroupBox grpSchedule;
        private System.Windows.Forms.GroupBox grpAdditionalOptions;
        private System.Windows.Forms.CheckBox chkScheduledCommitsEnabled;
        private System.Windows.Forms.TabPage advTabStaticData;
        private System.Windows.Forms.DataGridView gridStaticData;
        private System.Windows.Forms.DataGridViewTextBoxColumn colStaticTable;
        private System.Windows.Forms.Button btnStaticDataAdd;
        private System.Windows.Forms.Label lblStaticDataFolder;
        private System.Windows.Forms.ComboBox cmbStaticDataFolder;
        private System.Windows.Forms.Label lblStaticDataFormat;
        private System.Windows.Forms.ComboBox cmbStaticDataFormat;
        private System.Windows.Forms.Button btnStaticDataRemove;

        /// <summary>
        /// Disposes the designer container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates the controls and suspends layout while setting sizes, anchors
        /// and events, then resumes it. btnCancel carries DialogResult.Cancel and is the
        /// CancelButton, and btnSave is the AcceptButton. The advanced and folder panels start
        /// hidden, and the form autosizes with GrowAndShrink, so showing the advanced panel grows
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.lblPath = new System.Windows.Forms.Label();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.lblWillBe = new System.Windows.Forms.Label();
            this.lblSchemaPath = new System.Windows.Forms.Label();
            this.lblEdition = new System.Windows.Forms.Label();
            this.pnlRepoType = new System.Windows.Forms.Panel();
            this.rdoFolder = new System.Windows.Forms.RadioButton();
            this.rdoGit = new System.Windows.Forms.RadioButton();
            this.rdoSubversion = new System.Windows.Forms.RadioButton();
            this.rdoTfvc = new System.Windows.Forms.RadioButton();
            this.lblType = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.chkAdvanced = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pnlRepoOptionsFolder = new System.Windows.Forms.Panel();
            this.cmbFolderAfterSaveCommand = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.panelAdvanced = new System.Windows.Forms.Panel();
            this.advTabPanel = new System.Windows.Forms.TabControl();
            this.advTabConnection = new System.Windows.Forms.TabPage();
            this.tblConnection = new System.Windows.Forms.TableLayoutPanel();
            this.pnlConnectionLeft = new System.Windows.Forms.Panel();
            this.chkEnableOAuth = new System.Windows.Forms.CheckBox();
            this.btnConnectionExport = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.btnConnectionImport = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.btnRemoveConnection = new System.Windows.Forms.Button();
            this.btnClearCredentials = new System.Windows.Forms.Button();
            this.advTabScripting = new System.Windows.Forms.TabPage();
            this.label6 = new System.Windows.Forms.Label();
            this.lstScriptingOptions = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.cmbRootDirectory = new System.Windows.Forms.ComboBox();
            this.chkIncludeRootDirectoryInPath = new System.Windows.Forms.CheckBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.advTabStaticData = new System.Windows.Forms.TabPage();
            this.cmbStaticDataFolder = new System.Windows.Forms.ComboBox();
            this.lblStaticDataFolder = new System.Windows.Forms.Label();
            this.cmbStaticDataFormat = new System.Windows.Forms.ComboBox();
            this.lblStaticDataFormat = new System.Windows.Forms.Label();
            this.gridStaticData = new System.Windows.Forms.DataGridView();
            this.colStaticTable = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnStaticDataAdd = new System.Windows.Forms.Button();
            this.btnStaticDataRemove = new System.Windows.Forms.Button();
            this.advTabGit = new System.Windows.Forms.TabPage();
            this.grpGitAuthor = new System.Windows.Forms.GroupBox();
            this.lblGitAuthorEmail = new System.Windows.Forms.Label();
            this.txtGitAuthorEmail = new System.Windows.Forms.TextBox();
            this.lblGitAuthorName = new System.Windows.Forms.Label();
            this.txtGitAuthorName = new System.Windows.Forms.TextBox();
            this.chkGitAuthorAutodetect = new System.Windows.Forms.CheckBox();
            this.txtBranch = new PlaceholderTextBox();
            this.chkCommandAutoclose = new System.Windows.Forms.CheckBox();
            this.lblBranch = new System.Windows.Forms.Label();
            this.advTabFolder = new System.Windows.Forms.TabPage();
            this.lstCustomCommands = new System.Windows.Forms.ListBox();
            this.btnCommandEdit = new System.Windows.Forms.Button();
            this.btnCommandRemove = new System.Windows.Forms.Button();
            this.btnCommandAdd = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.advTabSearch = new System.Windows.Forms.TabPage();
            this.lstSearchResults = new System.Windows.Forms.ListView();
            this.chName = new System.Windows.Forms.ColumnHeader();
            this.chWindow = new System.Windows.Forms.ColumnHeader();
            this.chTab = new System.Windows.Forms.ColumnHeader();
            this.chPanel = new System.Windows.Forms.ColumnHeader();
            this.btnSearch = new System.Windows.Forms.Button();
            this.lblSearch = new System.Windows.Forms.Label();
            this.txtSearch = new PlaceholderTextBox();
            this.advTabScheduledCommits = new System.Windows.Forms.TabPage();
            this.chkScheduledCommitsEnabled = new System.Windows.Forms.CheckBox();
            this.grpSchedule = new System.Windows.Forms.GroupBox();
            this.chkSunday = new System.Windows.Forms.CheckBox();
            this.chkSaturday = new System.Windows.Forms.CheckBox();
            this.chkFriday = new System.Windows.Forms.CheckBox();
            this.chkThursday = new System.Windows.Forms.CheckBox();
            this.chkWednesday = new System.Windows.Forms.CheckBox();
            this.chkTuesday = new System.Windows.Forms.CheckBox();
            this.chkMonday = new System.Windows.Forms.CheckBox();
            this.timeScheduledCommit = new System.Windows.Forms.DateTimePicker();
            this.lblScheduledTime = new System.Windows.Forms.Label();
            this.grpAdditionalOptions = new System.Windows.Forms.GroupBox();
            this.chkRunMissedCommits = new System.Windows.Forms.CheckBox();
            this.chkKeepDialogOpen = new System.Windows.Forms.CheckBox();
            this.lblDivider = new System.Windows.Forms.Label();
            this.cmbPath = new PlaceholderComboBox();
            this.pnlRepoType.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlRepoOptionsFolder.SuspendLayout();
            this.panelAdvanced.SuspendLayout();
            this.advTabPanel.SuspendLayout();
            this.advTabConnection.SuspendLayout();
            this.tblConnection.SuspendLayout();
            this.pnlConnectionLeft.SuspendLayout();
            this.advTabScripting.SuspendLayout();
            this.advTabStaticData.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridStaticData)).BeginInit();
            this.advTabGit.SuspendLayout();
            this.grpGitAuthor.SuspendLayout();
            this.advTabFolder.SuspendLayout();
            this.advTabSearch.SuspendLayout();
            this.advTabScheduledCommits.SuspendLayout();
            this.grpSchedule.SuspendLayout();
            this.grpAdditionalOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(328, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(248, 0);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 24);
            this.btnSave.TabIndex = 11;
            this.btnSave.Text = "&OK";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // lblPath
            // 
            this.lblPath.AutoSize = true;
            this.lblPath.Location = new System.Drawing.Point(10, 102);
            this.lblPath.Name = "lblPath";
            this.lblPath.Size = new System.Drawing.Size(85, 13);
            this.lblPath.TabIndex = 4;
            this.lblPath.Text = "Repository Path:";
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new System.Drawing.Point(10, 56);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(56, 13);
            this.lblDatabase.TabIndex = 2;
            this.lblDatabase.Text = "Database:";
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(10, 12);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(41, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "Server:";
            // 
            // txtServer
            // 
            this.txtServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtServer.Enabled = false;
            this.txtServer.Location = new System.Drawing.Point(13, 28);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(392, 20);
            this.txtServer.TabIndex = 1;
            // 
            // txtDatabase
            // 
            this.txtDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDatabase.Enabled = false;
            this.txtDatabase.Location = new System.Drawing.Point(13, 72);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(392, 20);
            this.txtDatabase.TabIndex = 3;
            // 
            // lblWillBe
            // 
            this.lblWillBe.AutoSize = true;
            this.lblWillBe.Location = new System.Drawing.Point(10, 145);
            this.lblWillBe.Name = "lblWillBe";
            this.lblWillBe.Size = new System.Drawing.Size(353, 13);
            this.lblWillBe.TabIndex = 20;
            this.lblWillBe.Text = "Schema files will be saved in this folder (created under the repository root):";
            // 
            // lblSchemaPath
            // 
            this.lblSchemaPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSchemaPath.AutoEllipsis = true;
            this.lblSchemaPath.AutoSize = false;
            this.lblSchemaPath.Location = new System.Drawing.Point(10, 163);
            this.lblSchemaPath.Name = "lblSchemaPath";
            this.lblSchemaPath.Size = new System.Drawing.Size(395, 13);
            this.lblSchemaPath.TabIndex = 47;
            // 
            // lblEdition
            // 
            this.lblEdition.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblEdition.Location = new System.Drawing.Point(135, 11);
            this.lblEdition.Name = "lblEdition";
            this.lblEdition.Size = new System.Drawing.Size(270, 14);
            this.lblEdition.TabIndex = 21;
            this.lblEdition.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // pnlRepoType
            // 
            this.pnlRepoType.Controls.Add(this.rdoFolder);
            this.pnlRepoType.Controls.Add(this.rdoTfvc);
            this.pnlRepoType.Controls.Add(this.rdoGit);
            this.pnlRepoType.Controls.Add(this.rdoSubversion);
            this.pnlRepoType.Controls.Add(this.lblType);
            this.pnlRepoType.Location = new System.Drawing.Point(10, 184);
            this.pnlRepoType.Name = "pnlRepoType";
            this.pnlRepoType.Size = new System.Drawing.Size(248, 54);
            this.pnlRepoType.TabIndex = 42;
            // 
            // rdoFolder
            // 
            this.rdoFolder.AutoSize = true;
            this.rdoFolder.Location = new System.Drawing.Point(190, 28);
            this.rdoFolder.Name = "rdoFolder";
            this.rdoFolder.Size = new System.Drawing.Size(54, 17);
            this.rdoFolder.TabIndex = 9;
            this.rdoFolder.TabStop = true;
            this.rdoFolder.Text = "&Folder";
            this.rdoFolder.UseVisualStyleBackColor = true;
            // 
            // rdoGit
            // 
            this.rdoGit.AutoSize = true;
            this.rdoGit.Checked = true;
            this.rdoGit.Location = new System.Drawing.Point(4, 28);
            this.rdoGit.Name = "rdoGit";
            this.rdoGit.Size = new System.Drawing.Size(38, 17);
            this.rdoGit.TabIndex = 6;
            this.rdoGit.TabStop = true;
            this.rdoGit.Text = "&Git";
            this.rdoGit.UseVisualStyleBackColor = true;
            // 
            // rdoSubversion
            // 
            this.rdoSubversion.AutoSize = true;
            this.rdoSubversion.Location = new System.Drawing.Point(48, 28);
            this.rdoSubversion.Name = "rdoSubversion";
            this.rdoSubversion.Size = new System.Drawing.Size(78, 17);
            this.rdoSubversion.TabIndex = 7;
            this.rdoSubversion.TabStop = true;
            this.rdoSubversion.Text = "S&ubversion";
            this.rdoSubversion.UseVisualStyleBackColor = true;
            // 
            // rdoTfvc
            // 
            this.rdoTfvc.AutoSize = true;
            this.rdoTfvc.Location = new System.Drawing.Point(132, 28);
            this.rdoTfvc.Name = "rdoTfvc";
            this.rdoTfvc.Size = new System.Drawing.Size(51, 17);
            this.rdoTfvc.TabIndex = 8;
            this.rdoTfvc.TabStop = true;
            this.rdoTfvc.Text = "&TFVC";
            this.rdoTfvc.UseVisualStyleBackColor = true;
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Location = new System.Drawing.Point(0, 11);
            this.lblType.Name = "lblType";
            this.lblType.Size = new System.Drawing.Size(87, 13);
            this.lblType.TabIndex = 42;
            this.lblType.Text = "Repository T&ype:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.chkAdvanced);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.btnSave);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 226);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(417, 36);
            this.panel1.TabIndex = 46;
            // 
            // chkAdvanced
            // 
            this.chkAdvanced.Appearance = System.Windows.Forms.Appearance.Button;
            this.chkAdvanced.Location = new System.Drawing.Point(11, 0);
            this.chkAdvanced.Name = "chkAdvanced";
            this.chkAdvanced.Size = new System.Drawing.Size(125, 24);
            this.chkAdvanced.TabIndex = 10;
            this.chkAdvanced.Text = "&Advanced Options >>";
            this.chkAdvanced.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.chkAdvanced.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.AutoSize = true;
            this.panel2.Controls.Add(this.pnlRepoOptionsFolder);
            this.panel2.Controls.Add(this.lblServer);
            this.panel2.Controls.Add(this.lblPath);
            this.panel2.Controls.Add(this.cmbPath);
            this.panel2.Controls.Add(this.lblDatabase);
            this.panel2.Controls.Add(this.pnlRepoType);
            this.panel2.Controls.Add(this.txtServer);
            this.panel2.Controls.Add(this.lblEdition);
            this.panel2.Controls.Add(this.txtDatabase);
            this.panel2.Controls.Add(this.lblSchemaPath);
            this.panel2.Controls.Add(this.lblWillBe);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Margin = new System.Windows.Forms.Padding(2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(417, 226);
            this.panel2.TabIndex = 40;
            // 
            // pnlRepoOptionsFolder
            // 
            this.pnlRepoOptionsFolder.Controls.Add(this.cmbFolderAfterSaveCommand);
            this.pnlRepoOptionsFolder.Controls.Add(this.label2);
            this.pnlRepoOptionsFolder.Location = new System.Drawing.Point(255, 184);
            this.pnlRepoOptionsFolder.Name = "pnlRepoOptionsFolder";
            this.pnlRepoOptionsFolder.Size = new System.Drawing.Size(153, 54);
            this.pnlRepoOptionsFolder.TabIndex = 43;
            this.pnlRepoOptionsFolder.Visible = false;
            // 
            // cmbFolderAfterSaveCommand
            // 
            this.cmbFolderAfterSaveCommand.FormattingEnabled = true;
            this.cmbFolderAfterSaveCommand.Location = new System.Drawing.Point(3, 27);
            this.cmbFolderAfterSaveCommand.Name = "cmbFolderAfterSaveCommand";
            this.cmbFolderAfterSaveCommand.Size = new System.Drawing.Size(147, 21);
            this.cmbFolderAfterSaveCommand.TabIndex = 9;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(0, 11);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(133, 13);
            this.label2.TabIndex = 42;
            this.label2.Text = "Run Co&mmand After Save:";
            // 
            // panelAdvanced
            // 
            this.panelAdvanced.Controls.Add(this.advTabPanel);
            this.panelAdvanced.Controls.Add(this.lblDivider);
            this.panelAdvanced.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelAdvanced.Location = new System.Drawing.Point(0, 262);
            this.panelAdvanced.Margin = new System.Windows.Forms.Padding(2);
            this.panelAdvanced.Name = "panelAdvanced";
            this.panelAdvanced.Size = new System.Drawing.Size(417, 216);
            this.panelAdvanced.TabIndex = 146;
            this.panelAdvanced.Visible = false;
            // 
            // advTabPanel
            // 
            this.advTabPanel.Controls.Add(this.advTabConnection);
            this.advTabPanel.Controls.Add(this.advTabScripting);
            this.advTabPanel.Controls.Add(this.advTabStaticData);
            this.advTabPanel.Controls.Add(this.advTabScheduledCommits);
            this.advTabPanel.Controls.Add(this.advTabGit);
            this.advTabPanel.Controls.Add(this.advTabFolder);
            this.advTabPanel.Controls.Add(this.advTabSearch);
            this.advTabPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.advTabPanel.Location = new System.Drawing.Point(9, 9);
            this.advTabPanel.Name = "advTabPanel";
            this.advTabPanel.SelectedIndex = 0;
            this.advTabPanel.Size = new System.Drawing.Size(399, 198);
            this.advTabPanel.TabIndex = 13;
            this.advTabPanel.Selected += new System.Windows.Forms.TabControlEventHandler(this.advTabPanel_Selected);
            // 
            // advTabConnection
            // 
            this.advTabConnection.Controls.Add(this.tblConnection);
            this.advTabConnection.Location = new System.Drawing.Point(4, 22);
            this.advTabConnection.Name = "advTabConnection";
            this.advTabConnection.Size = new System.Drawing.Size(388, 167);
            this.advTabConnection.TabIndex = 4;
            this.advTabConnection.Text = "Connection";
            this.advTabConnection.UseVisualStyleBackColor = true;
            // 
            // tblConnection
            // 
            this.tblConnection.ColumnCount = 2;
            this.tblConnection.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            this.tblConnection.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            this.tblConnection.RowCount = 1;
            this.tblConnection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tblConnection.Margin = new System.Windows.Forms.Padding(0);
            this.tblConnection.Padding = new System.Windows.Forms.Padding(0);
            this.tblConnection.Name = "tblConnection";
            this.tblConnection.TabIndex = 0;
            this.tblConnection.Controls.Add(this.pnlConnectionLeft, 0, 0);
            this.tblConnection.Controls.Add(this.chkEnableOAuth, 1, 0);
            // 
            // pnlConnectionLeft
            // 
            this.pnlConnectionLeft.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlConnectionLeft.Margin = new System.Windows.Forms.Padding(0);
            this.pnlConnectionLeft.Name = "pnlConnectionLeft";
            this.pnlConnectionLeft.TabIndex = 0;
            this.pnlConnectionLeft.Controls.Add(this.btnConnectionExport);
            this.pnlConnectionLeft.Controls.Add(this.label1);
            this.pnlConnectionLeft.Controls.Add(this.btnConnectionImport);
            this.pnlConnectionLeft.Controls.Add(this.label5);
            this.pnlConnectionLeft.Controls.Add(this.label4);
            this.pnlConnectionLeft.Controls.Add(this.btnRemoveConnection);
            this.pnlConnectionLeft.Controls.Add(this.btnClearCredentials);
            // 
            // btnConnectionExport
            // 
            this.btnConnectionExport.AutoSize = true;
            this.btnConnectionExport.Location = new System.Drawing.Point(101, 127);
            this.btnConnectionExport.Name = "btnConnectionExport";
            this.btnConnectionExport.Size = new System.Drawing.Size(88, 23);
            this.btnConnectionExport.TabIndex = 20;
            this.btnConnectionExport.Text = "&Export to File";
            this.btnConnectionExport.UseVisualStyleBackColor = true;
            this.btnConnectionExport.Click += new System.EventHandler(this.btnConnectionExport_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(5, 111);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(127, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Import/Export connection";
            // 
            // btnConnectionImport
            // 
            this.btnConnectionImport.AutoSize = true;
            this.btnConnectionImport.Location = new System.Drawing.Point(7, 127);
            this.btnConnectionImport.Name = "btnConnectionImport";
            this.btnConnectionImport.Size = new System.Drawing.Size(88, 23);
            this.btnConnectionImport.TabIndex = 19;
            this.btnConnectionImport.Text = "&Import from File";
            this.btnConnectionImport.UseVisualStyleBackColor = true;
            this.btnConnectionImport.Click += new System.EventHandler(this.btnConnectionImport_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(4, 65);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(158, 13);
            this.label5.TabIndex = 16;
            this.label5.Text = "Click to remove this connection:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.MaximumSize = new System.Drawing.Size(195, 0);
            this.label4.Location = new System.Drawing.Point(3, 6);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(195, 26);
            this.label4.TabIndex = 14;
            this.label4.Text = "Click to delete saved credentials for this connection:";
            // 
            // btnRemoveConnection
            // 
            this.btnRemoveConnection.AutoSize = true;
            this.btnRemoveConnection.Location = new System.Drawing.Point(6, 81);
            this.btnRemoveConnection.Name = "btnRemoveConnection";
            this.btnRemoveConnection.Size = new System.Drawing.Size(168, 23);
            this.btnRemoveConnection.TabIndex = 17;
            this.btnRemoveConnection.Text = "&Disconnect from Version Control";
            this.btnRemoveConnection.UseVisualStyleBackColor = true;
            this.btnRemoveConnection.Click += new System.EventHandler(this.btnRemoveConnection_Click);
            // 
            // btnClearCredentials
            // 
            this.btnClearCredentials.AutoSize = true;
            this.btnClearCredentials.Location = new System.Drawing.Point(6, 35);
            this.btnClearCredentials.Name = "btnClearCredentials";
            this.btnClearCredentials.Size = new System.Drawing.Size(130, 23);
            this.btnClearCredentials.TabIndex = 15;
            this.btnClearCredentials.Text = "Clear Stored Credentials";
            this.btnClearCredentials.UseVisualStyleBackColor = true;
            this.btnClearCredentials.Click += new System.EventHandler(this.btnClearCredentials_Click);
            // 
            // chkEnableOAuth
            // 
            this.chkEnableOAuth.AutoSize = true;
            this.chkEnableOAuth.Checked = true;
            this.chkEnableOAuth.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkEnableOAuth.Location = new System.Drawing.Point(6, 8);
            this.chkEnableOAuth.Margin = new System.Windows.Forms.Padding(6, 8, 3, 3);
            this.chkEnableOAuth.Name = "chkEnableOAuth";
            this.chkEnableOAuth.Size = new System.Drawing.Size(175, 17);
            this.chkEnableOAuth.TabIndex = 21;
            this.chkEnableOAuth.Text = "Enable &OAuth authentication";
            this.chkEnableOAuth.UseVisualStyleBackColor = true;
            // 
            // advTabScripting
            // 
            this.advTabScripting.Controls.Add(this.label6);
            this.advTabScripting.Controls.Add(this.lstScriptingOptions);
            this.advTabScripting.Controls.Add(this.cmbRootDirectory);
            this.advTabScripting.Controls.Add(this.chkIncludeRootDirectoryInPath);
            this.advTabScripting.Location = new System.Drawing.Point(4, 22);
            this.advTabScripting.Name = "advTabScripting";
            this.advTabScripting.Size = new System.Drawing.Size(388, 167);
            this.advTabScripting.TabIndex = 3;
            this.advTabScripting.Text = "Scripting";
            this.advTabScripting.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(270, 13);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(101, 13);
            this.label6.TabIndex = 32;
            this.label6.Text = "Use \\ to add folders";
            // 
            // lstScriptingOptions
            // 
            this.lstScriptingOptions.CheckBoxes = true;
            this.lstScriptingOptions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.lstScriptingOptions.FullRowSelect = true;
            this.lstScriptingOptions.GridLines = true;
            this.lstScriptingOptions.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lstScriptingOptions.HideSelection = false;
            this.lstScriptingOptions.Location = new System.Drawing.Point(14, 35);
            this.lstScriptingOptions.MultiSelect = false;
            this.lstScriptingOptions.Name = "lstScriptingOptions";
            this.lstScriptingOptions.ShowItemToolTips = true;
            this.lstScriptingOptions.Size = new System.Drawing.Size(358, 116);
            this.lstScriptingOptions.TabIndex = 31;
            this.lstScriptingOptions.UseCompatibleStateImageBehavior = false;
            this.lstScriptingOptions.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 27;
            // 
            // cmbRootDirectory
            // 
            this.cmbRootDirectory.FormattingEnabled = true;
            this.cmbRootDirectory.Location = new System.Drawing.Point(143, 10);
            this.cmbRootDirectory.Name = "cmbRootDirectory";
            this.cmbRootDirectory.Size = new System.Drawing.Size(121, 21);
            this.cmbRootDirectory.TabIndex = 19;
            this.cmbRootDirectory.Text = "WelraVex";
            // 
            // chkIncludeRootDirectoryInPath
            // 
            this.chkIncludeRootDirectoryInPath.AutoSize = true;
            this.chkIncludeRootDirectoryInPath.Checked = true;
            this.chkIncludeRootDirectoryInPath.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkIncludeRootDirectoryInPath.Location = new System.Drawing.Point(14, 12);
            this.chkIncludeRootDirectoryInPath.Name = "chkIncludeRootDirectoryInPath";
            this.chkIncludeRootDirectoryInPath.Size = new System.Drawing.Size(132, 17);
            this.chkIncludeRootDirectoryInPath.TabIndex = 24;
            this.chkIncludeRootDirectoryInPath.Text = "Save files in su&bfolder:";
            this.toolTip.SetToolTip(this.chkIncludeRootDirectoryInPath, "Useful when saving SQL to a shared repository. Prevents conflicts with other code" +
        " in the repo.");
            this.chkIncludeRootDirectoryInPath.UseVisualStyleBackColor = true;
            // 
            // advTabStaticData
            // 
            this.advTabStaticData.Controls.Add(this.cmbStaticDataFormat);
            this.advTabStaticData.Controls.Add(this.lblStaticDataFormat);
            this.advTabStaticData.Controls.Add(this.cmbStaticDataFolder);
            this.advTabStaticData.Controls.Add(this.lblStaticDataFolder);
            this.advTabStaticData.Controls.Add(this.btnStaticDataRemove);
            this.advTabStaticData.Controls.Add(this.btnStaticDataAdd);
            this.advTabStaticData.Controls.Add(this.gridStaticData);
            this.advTabStaticData.Location = new System.Drawing.Point(4, 22);
            this.advTabStaticData.Name = "advTabStaticData";
            this.advTabStaticData.Size = new System.Drawing.Size(388, 167);
            this.advTabStaticData.TabIndex = 5;
            this.advTabStaticData.Text = "Static Data";
            this.advTabStaticData.UseVisualStyleBackColor = true;
            // 
            // lblStaticDataFolder
            // 
            this.lblStaticDataFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStaticDataFolder.AutoSize = true;
            this.lblStaticDataFolder.Location = new System.Drawing.Point(200, 6);
            this.lblStaticDataFolder.Name = "lblStaticDataFolder";
            this.lblStaticDataFolder.Size = new System.Drawing.Size(67, 13);
            this.lblStaticDataFolder.TabIndex = 3;
            this.lblStaticDataFolder.Text = "Folder name";
            // 
            // cmbStaticDataFolder
            // 
            this.cmbStaticDataFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbStaticDataFolder.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbStaticDataFolder.FormattingEnabled = true;
            this.cmbStaticDataFolder.Location = new System.Drawing.Point(200, 22);
            this.cmbStaticDataFolder.Name = "cmbStaticDataFolder";
            this.cmbStaticDataFolder.Size = new System.Drawing.Size(182, 21);
            this.cmbStaticDataFolder.TabIndex = 4;
            // 
            // lblStaticDataFormat
            // 
            this.lblStaticDataFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStaticDataFormat.AutoSize = true;
            this.lblStaticDataFormat.Location = new System.Drawing.Point(200, 56);
            this.lblStaticDataFormat.Name = "lblStaticDataFormat";
            this.lblStaticDataFormat.Size = new System.Drawing.Size(68, 13);
            this.lblStaticDataFormat.TabIndex = 5;
            this.lblStaticDataFormat.Text = "Script format";
            // 
            // cmbStaticDataFormat
            // 
            this.cmbStaticDataFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbStaticDataFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStaticDataFormat.FormattingEnabled = true;
            this.cmbStaticDataFormat.Location = new System.Drawing.Point(200, 72);
            this.cmbStaticDataFormat.Name = "cmbStaticDataFormat";
            this.cmbStaticDataFormat.Size = new System.Drawing.Size(182, 21);
            this.cmbStaticDataFormat.TabIndex = 6;
            // 
            // gridStaticData
            // 
            this.gridStaticData.AllowUserToAddRows = false;
            this.gridStaticData.AllowUserToDeleteRows = false;
            this.gridStaticData.Anchor = (AnchorStyles)(((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left))));
            this.gridStaticData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridStaticData.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colStaticTable});
            this.gridStaticData.Location = new System.Drawing.Point(6, 6);
            this.gridStaticData.Name = "gridStaticData";
            this.gridStaticData.ReadOnly = true;
            this.gridStaticData.Size = new System.Drawing.Size(188, 120);
            this.gridStaticData.TabIndex = 0;
            // 
            // colStaticTable
            // 
            this.colStaticTable.DataPropertyName = "Table";
            this.colStaticTable.HeaderText = "Table";
            this.colStaticTable.Name = "colStaticTable";
            this.colStaticTable.ReadOnly = true;
            this.colStaticTable.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            // 
            // btnStaticDataAdd
            // 
            this.btnStaticDataAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStaticDataAdd.Location = new System.Drawing.Point(6, 132);
            this.btnStaticDataAdd.Name = "btnStaticDataAdd";
            this.btnStaticDataAdd.Size = new System.Drawing.Size(75, 23);
            this.btnStaticDataAdd.TabIndex = 1;
            this.btnStaticDataAdd.Text = "Add";
            this.btnStaticDataAdd.UseVisualStyleBackColor = true;
            // 
            // btnStaticDataRemove
            // 
            this.btnStaticDataRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStaticDataRemove.Location = new System.Drawing.Point(87, 132);
            this.btnStaticDataRemove.Name = "btnStaticDataRemove";
            this.btnStaticDataRemove.Size = new System.Drawing.Size(75, 23);
            this.btnStaticDataRemove.TabIndex = 2;
            this.btnStaticDataRemove.Text = "Remove";
            this.btnStaticDataRemove.UseVisualStyleBackColor = true;
            // 
            // advTabGit
            // 
            this.advTabGit.Controls.Add(this.grpGitAuthor);
            this.advTabGit.Controls.Add(this.lblBranch);
            this.advTabGit.Controls.Add(this.txtBranch);
            this.advTabGit.Location = new System.Drawing.Point(4, 22);
            this.advTabGit.Name = "advTabGit";
            this.advTabGit.Padding = new System.Windows.Forms.Padding(3);
            this.advTabGit.Size = new System.Drawing.Size(388, 167);
            this.advTabGit.TabIndex = 6;
            this.advTabGit.Text = "Git Only";
            this.advTabGit.UseVisualStyleBackColor = true;
            // 
            // grpGitAuthor
            // 
            this.grpGitAuthor.Controls.Add(this.lblGitAuthorEmail);
            this.grpGitAuthor.Controls.Add(this.txtGitAuthorEmail);
            this.grpGitAuthor.Controls.Add(this.lblGitAuthorName);
            this.grpGitAuthor.Controls.Add(this.txtGitAuthorName);
            this.grpGitAuthor.Controls.Add(this.chkGitAuthorAutodetect);
            this.grpGitAuthor.Location = new System.Drawing.Point(14, 56);
            this.grpGitAuthor.Name = "grpGitAuthor";
            this.grpGitAuthor.Size = new System.Drawing.Size(358, 99);
            this.grpGitAuthor.TabIndex = 22;
            this.grpGitAuthor.TabStop = false;
            this.grpGitAuthor.Text = "Git Author Information";
            // 
            // lblGitAuthorEmail
            // 
            this.lblGitAuthorEmail.AutoSize = true;
            this.lblGitAuthorEmail.Enabled = false;
            this.lblGitAuthorEmail.Location = new System.Drawing.Point(6, 73);
            this.lblGitAuthorEmail.Name = "lblGitAuthorEmail";
            this.lblGitAuthorEmail.Size = new System.Drawing.Size(35, 13);
            this.lblGitAuthorEmail.TabIndex = 207;
            this.lblGitAuthorEmail.Text = "&Email:";
            // 
            // txtGitAuthorEmail
            // 
            this.txtGitAuthorEmail.Enabled = false;
            this.txtGitAuthorEmail.Location = new System.Drawing.Point(50, 70);
            this.txtGitAuthorEmail.Name = "txtGitAuthorEmail";
            this.txtGitAuthorEmail.Size = new System.Drawing.Size(295, 20);
            this.txtGitAuthorEmail.TabIndex = 208;
            // 
            // lblGitAuthorName
            // 
            this.lblGitAuthorName.AutoSize = true;
            this.lblGitAuthorName.Enabled = false;
            this.lblGitAuthorName.Location = new System.Drawing.Point(6, 47);
            this.lblGitAuthorName.Name = "lblGitAuthorName";
            this.lblGitAuthorName.Size = new System.Drawing.Size(38, 13);
            this.lblGitAuthorName.TabIndex = 205;
            this.lblGitAuthorName.Text = "&Name:";
            // 
            // txtGitAuthorName
            // 
            this.txtGitAuthorName.Enabled = false;
            this.txtGitAuthorName.Location = new System.Drawing.Point(50, 44);
            this.txtGitAuthorName.Name = "txtGitAuthorName";
            this.txtGitAuthorName.Size = new System.Drawing.Size(295, 20);
            this.txtGitAuthorName.TabIndex = 206;
            // 
            // chkGitAuthorAutodetect
            // 
            this.chkGitAuthorAutodetect.AutoSize = true;
            this.chkGitAuthorAutodetect.Checked = true;
            this.chkGitAuthorAutodetect.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkGitAuthorAutodetect.Location = new System.Drawing.Point(9, 22);
            this.chkGitAuthorAutodetect.Name = "chkGitAuthorAutodetect";
            this.chkGitAuthorAutodetect.Size = new System.Drawing.Size(78, 17);
            this.chkGitAuthorAutodetect.TabIndex = 22;
            this.chkGitAuthorAutodetect.Text = "Autodetect";
            this.chkGitAuthorAutodetect.UseVisualStyleBackColor = true;
            // 
            // txtBranch
            // 
            this.txtBranch.Location = new System.Drawing.Point(14, 27);
            this.txtBranch.Name = "txtBranch";
            this.txtBranch.Placeholder = "e.g. main";
            this.txtBranch.PlaceholderColor = System.Drawing.SystemColors.GrayText;
            this.txtBranch.ShowPlaceholderWhileFocused = false;
            this.txtBranch.Size = new System.Drawing.Size(126, 20);
            this.txtBranch.TabIndex = 19;
            this.toolTip.SetToolTip(this.txtBranch, resources.GetString("txtBranch.ToolTip"));
            // 
            // chkCommandAutoclose
            // 
            this.chkCommandAutoclose.AutoSize = true;
            this.chkCommandAutoclose.Checked = true;
            this.chkCommandAutoclose.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCommandAutoclose.Location = new System.Drawing.Point(11, 11);
            this.chkCommandAutoclose.Name = "chkCommandAutoclose";
            this.chkCommandAutoclose.Size = new System.Drawing.Size(175, 17);
            this.chkCommandAutoclose.TabIndex = 21;
            this.chkCommandAutoclose.Text = "&Auto-close after-save command";
            this.chkCommandAutoclose.UseVisualStyleBackColor = true;
            // 
            // lblBranch
            // 
            this.lblBranch.AutoSize = true;
            this.lblBranch.Location = new System.Drawing.Point(11, 11);
            this.lblBranch.Name = "lblBranch";
            this.lblBranch.Size = new System.Drawing.Size(88, 13);
            this.lblBranch.TabIndex = 18;
            this.lblBranch.Text = "Branch (Git only):";
            this.toolTip.SetToolTip(this.lblBranch, "Must match the branch name on the remote server exactly. ");
            // 
            // advTabFolder
            // 
            this.advTabFolder.Controls.Add(this.lstCustomCommands);
            this.advTabFolder.Controls.Add(this.btnCommandEdit);
            this.advTabFolder.Controls.Add(this.btnCommandRemove);
            this.advTabFolder.Controls.Add(this.btnCommandAdd);
            this.advTabFolder.Controls.Add(this.label3);
            this.advTabFolder.Controls.Add(this.chkCommandAutoclose);
            this.advTabFolder.Location = new System.Drawing.Point(4, 22);
            this.advTabFolder.Name = "advTabFolder";
            this.advTabFolder.Size = new System.Drawing.Size(388, 167);
            this.advTabFolder.TabIndex = 2;
            this.advTabFolder.Text = "Folder Only";
            this.advTabFolder.UseVisualStyleBackColor = true;
            // 
            // lstCustomCommands
            // 
            this.lstCustomCommands.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstCustomCommands.FormattingEnabled = true;
            this.lstCustomCommands.Location = new System.Drawing.Point(11, 48);
            this.lstCustomCommands.Name = "lstCustomCommands";
            this.lstCustomCommands.Size = new System.Drawing.Size(363, 82);
            this.lstCustomCommands.TabIndex = 23;
            this.lstCustomCommands.SelectedIndexChanged += new System.EventHandler(this.lstCustomCommands_SelectedIndexChanged);
            this.lstCustomCommands.DoubleClick += new System.EventHandler(this.btnCommandEdit_Click);
            // 
            // btnCommandEdit
            // 
            this.btnCommandEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCommandEdit.AutoSize = true;
            this.btnCommandEdit.Enabled = false;
            this.btnCommandEdit.Location = new System.Drawing.Point(78, 133);
            this.btnCommandEdit.Name = "btnCommandEdit";
            this.btnCommandEdit.Size = new System.Drawing.Size(80, 23);
            this.btnCommandEdit.TabIndex = 25;
            this.btnCommandEdit.Text = "Edit Selected";
            this.btnCommandEdit.UseVisualStyleBackColor = true;
            this.btnCommandEdit.Click += new System.EventHandler(this.btnCommandEdit_Click);
            // 
            // btnCommandRemove
            // 
            this.btnCommandRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCommandRemove.AutoSize = true;
            this.btnCommandRemove.Enabled = false;
            this.btnCommandRemove.Location = new System.Drawing.Point(164, 133);
            this.btnCommandRemove.Name = "btnCommandRemove";
            this.btnCommandRemove.Size = new System.Drawing.Size(102, 23);
            this.btnCommandRemove.TabIndex = 26;
            this.btnCommandRemove.Text = "Remove Selected";
            this.btnCommandRemove.UseVisualStyleBackColor = true;
            this.btnCommandRemove.Click += new System.EventHandler(this.btnCommandRemove_Click);
            // 
            // btnCommandAdd
            // 
            this.btnCommandAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCommandAdd.AutoSize = true;
            this.btnCommandAdd.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnCommandAdd.Location = new System.Drawing.Point(11, 133);
            this.btnCommandAdd.Name = "btnCommandAdd";
            this.btnCommandAdd.Size = new System.Drawing.Size(61, 23);
            this.btnCommandAdd.TabIndex = 24;
            this.btnCommandAdd.Text = "Add New";
            this.btnCommandAdd.UseVisualStyleBackColor = true;
            this.btnCommandAdd.Click += new System.EventHandler(this.btnCommandAdd_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(8, 33);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(130, 13);
            this.label3.TabIndex = 22;
            this.label3.Text = "Custom &Menu Commands:";
            // 
            // advTabSearch
            // 
            this.advTabSearch.Controls.Add(this.lstSearchResults);
            this.advTabSearch.Controls.Add(this.btnSearch);
            this.advTabSearch.Controls.Add(this.lblSearch);
            this.advTabSearch.Controls.Add(this.txtSearch);
            this.advTabSearch.Location = new System.Drawing.Point(4, 22);
            this.advTabSearch.Name = "advTabSearch";
            this.advTabSearch.Padding = new System.Windows.Forms.Padding(3);
            this.advTabSearch.Size = new System.Drawing.Size(388, 167);
            this.advTabSearch.TabIndex = 5;
            this.advTabSearch.Text = "Search";
            this.advTabSearch.UseVisualStyleBackColor = true;
            // 
            // lstSearchResults
            // 
            this.lstSearchResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName,
            this.chWindow,
            this.chTab,
            this.chPanel});
            this.lstSearchResults.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lstSearchResults.FullRowSelect = true;
            this.lstSearchResults.GridLines = true;
            this.lstSearchResults.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lstSearchResults.HideSelection = false;
            this.lstSearchResults.Location = new System.Drawing.Point(3, 34);
            this.lstSearchResults.MultiSelect = false;
            this.lstSearchResults.Name = "lstSearchResults";
            this.lstSearchResults.Size = new System.Drawing.Size(382, 130);
            this.lstSearchResults.TabIndex = 19;
            this.lstSearchResults.UseCompatibleStateImageBehavior = false;
            this.lstSearchResults.View = System.Windows.Forms.View.Details;
            this.lstSearchResults.ItemActivate += new System.EventHandler(this.lstSearchResults_ItemActivate);
            this.lstSearchResults.Click += new System.EventHandler(this.lstSearchResults_ItemActivate);
            this.lstSearchResults.DoubleClick += new System.EventHandler(this.lstSearchResults_ItemActivate);
            // 
            // chName
            // 
            this.chName.Text = "Name";
            this.chName.Width = 90;
            // 
            // chWindow
            // 
            this.chWindow.Text = "Window";
            // 
            // chTab
            // 
            this.chTab.Text = "Tab";
            this.chTab.Width = 90;
            // 
            // chPanel
            // 
            this.chPanel.Text = "Panel";
            // 
            // btnSearch
            // 
            this.btnSearch.AutoSize = true;
            this.btnSearch.Location = new System.Drawing.Point(244, 6);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(81, 23);
            this.btnSearch.TabIndex = 18;
            this.btnSearch.Text = "Search >>";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // lblSearch
            // 
            this.lblSearch.AutoSize = true;
            this.lblSearch.Location = new System.Drawing.Point(11, 11);
            this.lblSearch.Name = "lblSearch";
            this.lblSearch.Size = new System.Drawing.Size(95, 13);
            this.lblSearch.TabIndex = 0;
            this.lblSearch.Text = "Search for Setting:";
            // 
            // txtSearch
            // 
            this.txtSearch.Location = new System.Drawing.Point(112, 8);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Placeholder = "e.g. Proxy";
            this.txtSearch.PlaceholderColor = System.Drawing.SystemColors.GrayText;
            this.txtSearch.ShowPlaceholderWhileFocused = false;
            this.txtSearch.Size = new System.Drawing.Size(126, 20);
            this.txtSearch.TabIndex = 1;
            // 
            // advTabScheduledCommits
            // 
            this.advTabScheduledCommits.Controls.Add(this.chkScheduledCommitsEnabled);
            this.advTabScheduledCommits.Controls.Add(this.grpSchedule);
            this.advTabScheduledCommits.Controls.Add(this.grpAdditionalOptions);
            this.advTabScheduledCommits.Location = new System.Drawing.Point(4, 22);
            this.advTabScheduledCommits.Name = "advTabScheduledCommits";
            this.advTabScheduledCommits.Size = new System.Drawing.Size(388, 167);
            this.advTabScheduledCommits.TabIndex = 7;
            this.advTabScheduledCommits.Text = "Schedule";
            this.advTabScheduledCommits.UseVisualStyleBackColor = true;
            // 
            // chkScheduledCommitsEnabled
            // 
            this.chkScheduledCommitsEnabled.AutoSize = true;
            this.chkScheduledCommitsEnabled.Location = new System.Drawing.Point(8, 8);
            this.chkScheduledCommitsEnabled.Name = "chkScheduledCommitsEnabled";
            this.chkScheduledCommitsEnabled.Size = new System.Drawing.Size(366, 17);
            this.chkScheduledCommitsEnabled.TabIndex = 0;
            this.chkScheduledCommitsEnabled.Text = "Automatically commit on schedule (SSMS must be open and connected)";
            this.chkScheduledCommitsEnabled.UseVisualStyleBackColor = true;
            // 
            // grpSchedule
            // 
            this.grpSchedule.Controls.Add(this.chkSunday);
            this.grpSchedule.Controls.Add(this.chkSaturday);
            this.grpSchedule.Controls.Add(this.chkFriday);
            this.grpSchedule.Controls.Add(this.chkThursday);
            this.grpSchedule.Controls.Add(this.chkWednesday);
            this.grpSchedule.Controls.Add(this.chkTuesday);
            this.grpSchedule.Controls.Add(this.chkMonday);
            this.grpSchedule.Controls.Add(this.timeScheduledCommit);
            this.grpSchedule.Controls.Add(this.lblScheduledTime);
            this.grpSchedule.Location = new System.Drawing.Point(8, 27);
            this.grpSchedule.Name = "grpSchedule";
            this.grpSchedule.Size = new System.Drawing.Size(372, 72);
            this.grpSchedule.TabIndex = 1;
            this.grpSchedule.TabStop = false;
            this.grpSchedule.Text = "Schedule";
            // 
            // chkSunday
            // 
            this.chkSunday.AutoSize = true;
            this.chkSunday.Location = new System.Drawing.Point(246, 45);
            this.chkSunday.Name = "chkSunday";
            this.chkSunday.Size = new System.Drawing.Size(62, 17);
            this.chkSunday.TabIndex = 11;
            this.chkSunday.Text = "Sunday";
            this.chkSunday.UseVisualStyleBackColor = true;
            // 
            // chkSaturday
            // 
            this.chkSaturday.AutoSize = true;
            this.chkSaturday.Location = new System.Drawing.Point(173, 45);
            this.chkSaturday.Name = "chkSaturday";
            this.chkSaturday.Size = new System.Drawing.Size(68, 17);
            this.chkSaturday.TabIndex = 10;
            this.chkSaturday.Text = "Saturday";
            this.chkSaturday.UseVisualStyleBackColor = true;
            // 
            // chkFriday
            // 
            this.chkFriday.AutoSize = true;
            this.chkFriday.Location = new System.Drawing.Point(103, 45);
            this.chkFriday.Name = "chkFriday";
            this.chkFriday.Size = new System.Drawing.Size(54, 17);
            this.chkFriday.TabIndex = 9;
            this.chkFriday.Text = "Friday";
            this.chkFriday.UseVisualStyleBackColor = true;
            // 
            // chkThursday
            // 
            this.chkThursday.AutoSize = true;
            this.chkThursday.Location = new System.Drawing.Point(14, 45);
            this.chkThursday.Name = "chkThursday";
            this.chkThursday.Size = new System.Drawing.Size(70, 17);
            this.chkThursday.TabIndex = 8;
            this.chkThursday.Text = "Thursday";
            this.chkThursday.UseVisualStyleBackColor = true;
            // 
            // chkWednesday
            // 
            this.chkWednesday.AutoSize = true;
            this.chkWednesday.Location = new System.Drawing.Point(246, 22);
            this.chkWednesday.Name = "chkWednesday";
            this.chkWednesday.Size = new System.Drawing.Size(83, 17);
            this.chkWednesday.TabIndex = 7;
            this.chkWednesday.Text = "Wednesday";
            this.chkWednesday.UseVisualStyleBackColor = true;
            // 
            // chkTuesday
            // 
            this.chkTuesday.AutoSize = true;
            this.chkTuesday.Location = new System.Drawing.Point(173, 22);
            this.chkTuesday.Name = "chkTuesday";
            this.chkTuesday.Size = new System.Drawing.Size(67, 17);
            this.chkTuesday.TabIndex = 6;
            this.chkTuesday.Text = "Tuesday";
            this.chkTuesday.UseVisualStyleBackColor = true;
            // 
            // chkMonday
            // 
            this.chkMonday.AutoSize = true;
            this.chkMonday.Location = new System.Drawing.Point(103, 22);
            this.chkMonday.Name = "chkMonday";
            this.chkMonday.Size = new System.Drawing.Size(64, 17);
            this.chkMonday.TabIndex = 5;
            this.chkMonday.Text = "Monday";
            this.chkMonday.UseVisualStyleBackColor = true;
            // 
            // timeScheduledCommit
            // 
            this.timeScheduledCommit.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.timeScheduledCommit.Location = new System.Drawing.Point(14, 19);
            this.timeScheduledCommit.Name = "timeScheduledCommit";
            this.timeScheduledCommit.ShowUpDown = true;
            this.timeScheduledCommit.Size = new System.Drawing.Size(83, 20);
            this.timeScheduledCommit.TabIndex = 2;
            this.timeScheduledCommit.ValueChanged += new System.EventHandler(this.timeScheduledCommit_ValueChanged);
            // 
            // lblScheduledTime
            // 
            this.lblScheduledTime.AutoSize = true;
            this.lblScheduledTime.Location = new System.Drawing.Point(6, 140);
            this.lblScheduledTime.Name = "lblScheduledTime";
            this.lblScheduledTime.Size = new System.Drawing.Size(33, 13);
            this.lblScheduledTime.TabIndex = 0;
            this.lblScheduledTime.Text = "Time:";
            // 
            // grpAdditionalOptions
            // 
            this.grpAdditionalOptions.Controls.Add(this.chkRunMissedCommits);
            this.grpAdditionalOptions.Controls.Add(this.chkKeepDialogOpen);
            this.grpAdditionalOptions.Location = new System.Drawing.Point(8, 101);
            this.grpAdditionalOptions.Name = "grpAdditionalOptions";
            this.grpAdditionalOptions.Size = new System.Drawing.Size(372, 63);
            this.grpAdditionalOptions.TabIndex = 2;
            this.grpAdditionalOptions.TabStop = false;
            this.grpAdditionalOptions.Text = "Additional Options";
            // 
            // chkRunMissedCommits
            // 
            this.chkRunMissedCommits.AutoSize = true;
            this.chkRunMissedCommits.Location = new System.Drawing.Point(6, 40);
            this.chkRunMissedCommits.Name = "chkRunMissedCommits";
            this.chkRunMissedCommits.Size = new System.Drawing.Size(267, 17);
            this.chkRunMissedCommits.TabIndex = 3;
            this.chkRunMissedCommits.Text = "Run missed commits as soon as SSMS is connected";
            this.chkRunMissedCommits.UseVisualStyleBackColor = true;
            // 
            // chkKeepDialogOpen
            // 
            this.chkKeepDialogOpen.AutoSize = true;
            this.chkKeepDialogOpen.Location = new System.Drawing.Point(6, 19);
            this.chkKeepDialogOpen.Name = "chkKeepDialogOpen";
            this.chkKeepDialogOpen.Size = new System.Drawing.Size(268, 17);
            this.chkKeepDialogOpen.TabIndex = 4;
            this.chkKeepDialogOpen.Text = "Keep progress dialog open after commit is complete";
            this.chkKeepDialogOpen.UseVisualStyleBackColor = true;
            // 
            // lblDivider
            // 
            this.lblDivider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblDivider.Location = new System.Drawing.Point(0, 0);
            this.lblDivider.Name = "lblDivider";
            this.lblDivider.Size = new System.Drawing.Size(418, 2);
            this.lblDivider.TabIndex = 0;
            // 
            // cmbPath
            // 
            this.cmbPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbPath.FormattingEnabled = true;
            this.cmbPath.Location = new System.Drawing.Point(13, 116);
            this.cmbPath.Name = "cmbPath";
            this.cmbPath.Placeholder = "";
            this.cmbPath.PlaceholderColor = System.Drawing.SystemColors.GrayText;
            this.cmbPath.Size = new System.Drawing.Size(392, 21);
            this.cmbPath.TabIndex = 5;
            // 
            // SettingsForm
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(417, 478);
            this.ControlBox = false;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panelAdvanced);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WelraVex - Connect Database to Version Control";
            this.Load += new System.EventHandler(this.SettingsForm_Load);
            this.pnlRepoType.ResumeLayout(false);
            this.pnlRepoType.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.pnlRepoOptionsFolder.ResumeLayout(false);
            this.pnlRepoOptionsFolder.PerformLayout();
            this.panelAdvanced.ResumeLayout(false);
            this.advTabPanel.ResumeLayout(false);
            this.pnlConnectionLeft.ResumeLayout(false);
            this.tblConnection.ResumeLayout(false);
            this.advTabConnection.ResumeLayout(false);
            this.advTabConnection.PerformLayout();
            this.advTabScripting.ResumeLayout(false);
            this.advTabScripting.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridStaticData)).EndInit();
            this.advTabStaticData.ResumeLayout(false);
            this.advTabStaticData.PerformLayout();
            this.advTabGit.ResumeLayout(false);
            this.advTabGit.PerformLayout();
            this.grpGitAuthor.ResumeLayout(false);
            this.grpGitAuthor.PerformLayout();
            this.advTabFolder.ResumeLayout(false);
            this.advTabFolder.PerformLayout();
            this.advTabSearch.ResumeLayout(false);
            this.advTabSearch.PerformLayout();
            this.advTabScheduledCommits.ResumeLayout(false);
            this.advTabScheduledCommits.PerformLayout();
            this.grpSchedule.ResumeLayout(false);
            this.grpSchedule.PerformLayout();
            this.grpAdditionalOptions.ResumeLayout(false);
            this.grpAdditionalOptions.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
