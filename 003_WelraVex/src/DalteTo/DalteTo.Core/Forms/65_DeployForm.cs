/*
 * Builds a deployment script by letting the user pick a source and a destination, each a database,
 * a version control revision or a folder, and comparing them. Open enumerates databases and
 * version control connections behind a progress window and hands two separate DeployFormModel
 * instances to this dialog. After OK it asks each model for a dacpac, and
 * Dacpac.GenerateDeploymentScript compares the two. ReplaceHeader then swaps the generated banner
 * for one naming source and destination, and static data scripts may be added. The constructor
 * wires radio buttons, panels, combo boxes and text boxes to the two models, and Save is
 * recomputed from both models' IsValid on every model change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SSMSAddin.Utilities;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    public partial class DeployForm : Form
    {
        /// <summary>
        /// Selection state for the source side; its DacpacValidationBypass and static data context
        /// are read after the dialog closes.
        /// </summary>
        readonly DeployFormModel _modelFrom;
        /// <summary>
        /// Selection state for the destination side; its Target picks the database name written
        /// into the script, and its DropObjectsNotInSource flag is passed to script generation.
        /// </summary>
        readonly DeployFormModel _modelTo;
        /// <summary>
        /// Passed to the license check when the user presses OK.
        /// </summary>
        private readonly DatabaseContext _selectedDatabase;

        /// <summary>
        /// Runs the whole flow and returns the finished script wrapped as success, or a failure
        /// carrying the error. Every return path goes through the finally block, which logs the
        /// outcome and reports the end to the progress window.
        /// </summary>
        internal static async System.Threading.Tasks.Task<Envelope<string>> Open(DatabaseContext selectedDatabase)
        {
            ApplicationLog.Trace("DeployOpen");
            var progressWindow = new CommitProgressForm("Deploy Changes", out var cancellationToken);
            var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            using (var sp = new SteadyProgress(progress, cancellationToken))
            {
                progressWindow.Show();
                // Starts as a failure so the finally block has an outcome to read; each exit path
                // reassigns it.
                Envelope<string> finished = Envelope<string>.Failure("Unknown error");
                try
                {
                    // Each throbber counts items as ToList pulls them through
                    // WithProgressReporting, and is disposed once the list is complete, before the
                    // next step starts its own counter.
                    var dbCounter = sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing,"Enumerating database connections... {0}"));
                    var databases = await System.Threading.Tasks.Task.Run(() => DeployFormModel.GetDatabases().WithProgressReporting(dbCounter).ToList());
                    dbCounter.Dispose();

                    var vcsCounter = sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing,"Enumerating version control connections... {0}"));
                    // Connection enumeration takes the finished database list and the selected
                    // database, so it has to wait for the first step.
                    var connections = await System.Threading.Tasks.Task.Run(() => DeployFormModel.GetConnections(databases, selectedDatabase).WithProgressReporting(vcsCounter).ToList());
                    vcsCounter.Dispose();

                    sp.Preparing("Opening deployment window");
                    // Both models share the same database and connection lists but keep separate
                    // selections, one per side of the dialog.
                    var modelFrom = new DeployFormModel(databases, connections,selectedDatabase, progress, cancellationToken, progressWindow);
                    var modelTo = new DeployFormModel(databases, connections, selectedDatabase, progress, cancellationToken, progressWindow);
                    // Any result other than OK, including Escape or the close box, becomes an
                    // OperationCanceledException, so the catch and finally blocks report it like
                    // any other early end.
                    if (new DeployForm(modelFrom, modelTo,selectedDatabase).ShowDialog(progressWindow) != DialogResult.OK)
                    {
                        throw new OperationCanceledException();                        
                    }
                    ApplicationLog.Debug("DeployBuildStart", LogPropertyBag.Create(("From", modelFrom.Target), ("To", modelTo.Target), ("BypassValidation", modelFrom.DacpacValidationBypass)));

                    // The two dacpacs are built one after the other on worker threads; a null from
                    // either stops with a failure before any script work.
                    var dacpacFrom = await System.Threading.Tasks.Task.Run(async () => await modelFrom.GetDacpac(progress, cancellationToken));
                    var dacpacTo = await System.Threading.Tasks.Task.Run(async () => await modelTo.GetDacpac(progress, cancellationToken));
                    if (dacpacFrom == null || dacpacTo == null)
                    {
                        finished = Envelope<string>.Failure("Unable to process");
                        return finished;
                    }

                    // Names the database the script is written for. A Database destination uses
                    // the chosen database, and Version control uses the connection's database
                    // context. Any other destination, such as Folder, uses the database the dialog
                    // was opened for. A missing selection on the first two throws and ends as a
                    // failure.
                    var destinationDatabaseName = modelTo.Target switch
                    {
                        DeployFormModel.Target_Type.Database => modelTo.Database?.Value?.DatabaseName ?? throw new InvalidOperationException("Database target is not selected."),
                        DeployFormModel.Target_Type.VersionControl => modelTo.VersionControlConnection?.Value?.DatabaseContext?.DatabaseName ?? throw new InvalidOperationException("Version control target is not selected."),
                        _ => selectedDatabase.DatabaseName
                    };
                    // The constant throbber is disposed when this block ends, including on the
                    // early return for a null script.
                    using (sp.GetConstantThrobber(CommitProgressForm.MessageType.Writing, "Compiling script... {0}"))
                    {
                        var result = await System.Threading.Tasks.Task.Run(() => Dacpac.GenerateDeploymentScript(dacpacFrom, dacpacTo, destinationDatabaseName, sp, modelTo.DropObjectsNotInSource));
                        if (result == null)
                        {
                            finished = Envelope<string>.Failure("Generation returned an empty script");
                            return finished;
                        }

                        var source = DescribeTarget(modelFrom);
                        var destination = DescribeTarget(modelTo);
                        var staticDataContext = modelFrom.StaticDataPostDeployContext;
                        // The header is replaced before the static data section is added because
                        // ReplaceHeader only matches the generated banner at the very start of the
                        // script; the flag adds the SQLCMD variable the static data scripts read.
                        result = ReplaceHeader(result, destinationDatabaseName, source, destination, staticDataContext.HasScripts);
                        if (staticDataContext.HasScripts)
                        {
                            result = StaticDataPostDeployComposer.AppendPostDeploySection(result, staticDataContext.Scripts, staticDataContext.CommitHash, staticDataContext.ConnectionName, DateTimeOffset.UtcNow);
                        }

                        finished = Envelope<string>.Success(result);
                        return finished;
                    }
                }
                catch (Exception ex)
                {
                    finished = Envelope<string>.Failure(ex);
                    // Routine exceptions return without detail logging; for others, each exception
                    // returned by GetAllExceptions is logged under Deploy.
                    if (ex.IsRoutine())
                    {
                        return finished;
                    }
                    foreach (var sub in ex.GetAllExceptions())
                    {
                        ExceptionHandler.Log(sub, "Deploy");
                    }

                    return finished;
                }
                finally
                {
                    if (finished.IsSuccessful)
                    {
                        ApplicationLog.Debug("DeployBuildSuccess", finished.Error);
                    }
                    else if (finished.IsCancellation == true)
                    {
                        ApplicationLog.Debug("DeployCancel", finished.Error);
                    }
                    else
                    {
                        ApplicationLog.Error("DeployFail", finished.Error);
                    }

                    // The progress window is told Complete, Cancel or Error with the error text,
                    // matching the log entry just written.
                    await progressWindow.Done(finished.IsSuccessful
                        ? new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Complete,
                            "Operation successful.")
                        : finished.IsCancellation == true
                            ? new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Cancel, finished.Error)
                            : new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Error, finished.Error));
                }
            }
        }

        /// <summary>
        /// Swaps the tool's generated banner for one naming source, destination, time and product
        /// version. Only an exact match at the start is replaced: for destination Sales, the script
        /// must begin with the banner whose second line reads "Deployment script for Sales".
        /// Otherwise the script comes back unchanged and a warning records its first 25 characters,
        /// or fewer if it is shorter.
        /// </summary>
        internal static string ReplaceHeader(string script, string destinationDatabaseName, string sourceDescription, string destinationDescription, bool includeStaticDataToggle)
        {
            var old = @"/*
Deployment script for " + destinationDatabaseName + @"

This code was generated by a tool.
Changes to this file may cause incorrect behavior and will be lost if
the code is regenerated.
*/";
            var lines = new List<string>
            {
                @"/*
Deployment script generated by WelraVex
Source: " + sourceDescription + @"
Destination: " + destinationDescription + @"
Generated: " + DateTime.Now.ToString() + @"
Generator version: " + Common.ProductVersion + @"

Please review this script thoroughly before executing.

Changes to this file will be lost if the code is regenerated.
*/"
            };
            // When static data scripts are present, a note and a SQLCMD setvar of
            // StaticDataEnableDeletes to 0 follow the banner, so DELETE operations stay off unless
            // the variable is set to 1.
            if (includeStaticDataToggle)
            {
                lines.Add(@"
/*
Static data scripts respect $(StaticDataEnableDeletes); set this to 1 to enable DELETE operations.
*/");
                lines.Add(":setvar StaticDataEnableDeletes 0");
            }
            // The empty final entry makes Join end with a newline, so the remainder of the
            // original script starts on its own line.
            lines.Add(string.Empty);
            var replacement = string.Join(Environment.NewLine, lines);
            if (script.StartsWith(old))
            {
                script = replacement + script.Substring(old.Length);
            }
            else
            {
                ExceptionHandler.Warn(new Exception("Didn't find deploy script header"),"deploy-header-miss",script.Substring(0,Math.Min(25, script.Length)));
            }

            return script;
        }

        /// <summary>
        /// Builds the Source or Destination text for the header. For version control, blank parts
        /// are dropped before joining with spaces: connection "Main", no branch and revision "a1b2"
        /// give "Main a1b2". A missing database or folder gives an empty string.
        /// </summary>
        internal static string DescribeTarget(DeployFormModel model)
        {
            return model.Target switch
            {
                DeployFormModel.Target_Type.Database => model.Database?.Display ?? string.Empty,
                DeployFormModel.Target_Type.VersionControl => string.Join(" ", new[]
                {
                    model.VersionControlConnection?.Display, model.Branch?.Display, model.Revision
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                DeployFormModel.Target_Type.Folder => model.Folder ?? string.Empty,
                _ => string.Empty
            };
        }

        private DeployForm(DeployFormModel modelFrom, DeployFormModel modelTo, DatabaseContext selectedDatabase)
        {
            InitializeComponent();
            this.ApplyTheme();
            // Cancel is the default, so a close that does not go through the Save handler reports
            // cancellation to Open.
            DialogResult = DialogResult.Cancel;
            _modelFrom = modelFrom;
            _modelTo = modelTo;
            _selectedDatabase = selectedDatabase;

            #region Initiate Model Single Direction Binding

            // The set callbacks only write Target when their button becomes checked. The uncheck
            // that fires on the previously checked button leaves Target alone, so the newly
            // checked button decides. Each button is re-read whenever Target changes.
            dis(rdoFromDatabase, _modelFrom, "Target",
                isChecked => { _modelFrom.Target = isChecked ? DeployFormModel.Target_Type.Database : _modelFrom.Target; },
                () => _modelFrom.Target == DeployFormModel.Target_Type.Database);
            dis(rdoFromVersion, _modelFrom, "Target",
                isChecked => { _modelFrom.Target = isChecked ? DeployFormModel.Target_Type.VersionControl : _modelFrom.Target; },
                () => _modelFrom.Target == DeployFormModel.Target_Type.VersionControl);
            dis(rdoFromFolder, _modelFrom, "Target",
                isChecked => { _modelFrom.Target = isChecked ? DeployFormModel.Target_Type.Folder : _modelFrom.Target; },
                () => _modelFrom.Target == DeployFormModel.Target_Type.Folder);

            dis(rdoToDatabase, _modelTo, "Target",
                isChecked => { _modelTo.Target = isChecked ? DeployFormModel.Target_Type.Database : _modelTo.Target; },
                () => _modelTo.Target == DeployFormModel.Target_Type.Database);
            dis(rdoToVersion, _modelTo, "Target",
                isChecked => { _modelTo.Target = isChecked ? DeployFormModel.Target_Type.VersionControl : _modelTo.Target; },
                () => _modelTo.Target == DeployFormModel.Target_Type.VersionControl);
            dis(rdoToFolder, _modelTo, "Target",
                isChecked => { _modelTo.Target = isChecked ? DeployFormModel.Target_Type.Folder : _modelTo.Target; },
                () => _modelTo.Target == DeployFormModel.Target_Type.Folder);
            #endregion 
            #region Initiate Model Single Direction Data (Enable/Disable) Binding

            // The converter turns Target into a bool for Enabled, so only the panel matching the
            // current Target is enabled. With Target Folder, flowFromFolder is enabled and the
            // other two source panels are disabled. A value that is not a Target_Type passes
            // through unchanged.
            dit(flowFromDatabase, "Enabled", _modelFrom, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.Database : o, DataSourceUpdateMode.OnPropertyChanged);
            dit(flowFromVersion, "Enabled", _modelFrom, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.VersionControl : o, DataSourceUpdateMode.OnPropertyChanged);
            dit(flowFromFolder, "Enabled", _modelFrom, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.Folder : o, DataSourceUpdateMode.OnPropertyChanged);

            dit(flowToDatabase, "Enabled", _modelTo, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.Database : o, DataSourceUpdateMode.OnPropertyChanged);
            dit(flowToVersion, "Enabled", _modelTo, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.VersionControl : o, DataSourceUpdateMode.OnPropertyChanged);
            dit(flowToFolder, "Enabled", _modelTo, "Target", (o) => o is DeployFormModel.Target_Type t ? t == DeployFormModel.Target_Type.Folder : o, DataSourceUpdateMode.OnPropertyChanged);

            #endregion

            #region Initiate Model Double Direction Binding

            // DataSource and members are set before diu because diu immediately assigns
            // SelectedItem from the model, which needs the item list in place. diu hooks
            // SelectedIndexChanged only after that first assignment, so the initial sync does not
            // write back.
            cmbFromDatabaseDatabase.DataSource = _modelFrom.Databases;
            cmbFromDatabaseDatabase.DisplayMember = nameof(DeployFormModel.DatabaseItem.Display);
            cmbFromDatabaseDatabase.ValueMember = nameof(DeployFormModel.DatabaseItem.Value);
            diu(cmbFromDatabaseDatabase,_modelFrom, "Database", o => _modelFrom.Database = o as DeployFormModel.DatabaseItem,
                () => _modelFrom.Database);
            cmbToDatabaseDatabase.DataSource = _modelTo.Databases;
            cmbToDatabaseDatabase.DisplayMember = nameof(DeployFormModel.DatabaseItem.Display);
            cmbToDatabaseDatabase.ValueMember = nameof(DeployFormModel.DatabaseItem.Value);
            diu(cmbToDatabaseDatabase, _modelTo, "Database",o => _modelTo.Database = o as DeployFormModel.DatabaseItem, () => _modelTo.Database);

            // The branch label and combo box show only when the chosen connection is Git; a null
            // connection or value hides them, and they are re-checked on each
            // VersionControlConnection change.
            div(lblFromVersionBranch,_modelFrom, "VersionControlConnection", () => _modelFrom.VersionControlConnection?.Value?.Type == VersionControlSystem.VCS_Type.Git);
            div(cmbFromVersionBranch, _modelFrom, "VersionControlConnection", () => _modelFrom.VersionControlConnection?.Value?.Type == VersionControlSystem.VCS_Type.Git);
            div(lblToVersionBranch,_modelTo, "VersionControlConnection", () => _modelTo.VersionControlConnection?.Value?.Type == VersionControlSystem.VCS_Type.Git);
            div(cmbToVersionBranch, _modelTo, "VersionControlConnection", () => _modelTo.VersionControlConnection?.Value?.Type == VersionControlSystem.VCS_Type.Git);

            cmbFromVersionConnection.DataSource = _modelFrom.VersionControlConnections;
            cmbFromVersionConnection.DisplayMember = nameof(DeployFormModel.ConnectionItem.Display);
            cmbFromVersionConnection.ValueMember = nameof(DeployFormModel.ConnectionItem.Value);
            diu(cmbFromVersionConnection, _modelFrom, "VersionControlConnection",o => _modelFrom.VersionControlConnection = o as DeployFormModel.ConnectionItem,
                () => _modelFrom.VersionControlConnection);
            cmbToVersionConnection.DataSource = _modelTo.VersionControlConnections;
            cmbToVersionConnection.DisplayMember = nameof(DeployFormModel.ConnectionItem.Display);
            cmbToVersionConnection.ValueMember = nameof(DeployFormModel.ConnectionItem.Value);
            diu(cmbToVersionConnection, _modelTo, "VersionControlConnection",o => _modelTo.VersionControlConnection = o as DeployFormModel.ConnectionItem,
                () => _modelTo.VersionControlConnection);

            cmbFromVersionBranch.DataSource = _modelFrom.Branches;
            cmbFromVersionBranch.DisplayMember = nameof(DeployFormModel.Entry.Display);
            cmbFromVersionBranch.ValueMember = nameof(DeployFormModel.Entry.Value);
            diu(cmbFromVersionBranch, _modelFrom, "Branch", o => _modelFrom.Branch = (DeployFormModel.Entry)o,
                () => _modelFrom.Branch);
            cmbToVersionBranch.DataSource = _modelTo.Branches;
            cmbToVersionBranch.DisplayMember = nameof(DeployFormModel.Entry.Display);
            cmbToVersionBranch.ValueMember = nameof(DeployFormModel.Entry.Value);
            diu(cmbToVersionBranch, _modelTo, "Branch", o => _modelTo.Branch = (DeployFormModel.Entry)o, () => _modelTo.Branch);

            // The revision and folder boxes are disabled, so their text comes from the model,
            // filled by the Select buttons.
            txtFromVersionPath.DataBindings.Add("Text", _modelFrom, "Revision");
            txtToVersionPath.DataBindings.Add("Text", _modelTo, "Revision");

            txtFromFolderPath.DataBindings.Add("Text", _modelFrom, "Folder");
            txtToFolderPath.DataBindings.Add("Text", _modelTo, "Folder");

            #endregion

            #region Validation
            // One checkbox sets the bypass on both models, so after any change both hold the same
            // value.
            chkValidationBypass.CheckedChanged += (sender, args) =>
            {
                _modelFrom.DacpacValidationBypass = _modelTo.DacpacValidationBypass =
                    chkValidationBypass.Checked;
            };
            // The checkbox takes the model's value before its handler is attached, so this first
            // assignment does not write back to the model.
            chkDropObjectsNotInSource.Checked = _modelTo.DropObjectsNotInSource;
            chkDropObjectsNotInSource.CheckedChanged += (sender, args) =>
            {
                _modelTo.DropObjectsNotInSource = chkDropObjectsNotInSource.Checked;
            };
            

            // Save is re-evaluated on every property change of either model.
            _modelFrom.PropertyChanged += EnableSaveIfModelsValid;
            _modelTo.PropertyChanged += EnableSaveIfModelsValid;

            #endregion
        }

        private void EnableSaveIfModelsValid(object sender, PropertyChangedEventArgs e)
        {
            btnSave.Enabled = _modelFrom.IsValid && _modelTo.IsValid;
        }

        #region Events

        /// <summary>
        /// Pushes a radio button's Checked state into the data source member of each of its Checked
        /// bindings through reflection; bindings for other properties, and senders that are not
        /// radio buttons, are skipped.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            foreach (var binding in ((Control)sender).DataBindings.OfType<Binding>())
            {
                if (binding.PropertyName != "Checked") continue;
                if (!(sender is RadioButton rdo)) continue;
                ReflectionPropertyHelper.SetPrivatePropertyValue(binding.DataSource, binding.BindingMemberInfo.BindingMember, rdo.Checked);
            }
        }

        private void SwitchBranchForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Any result other than OK is forced to Cancel on close, so Open goes on to build
                // the script only when the result is OK.
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "SwitchBranchForm_FormClosing");
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form directly; with DialogResult still Cancel, Open treats it as a
            // cancellation.
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // If the license check fails, the dialog stays open with its result unchanged.
                if (!LicenseModel.IsProperlyLicensed(_selectedDatabase, this)) return;

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "btnSave_Click");
            }
        }

        private async void btnFromVersionSelect_Click(object sender, EventArgs e)
        {
            await _modelFrom.SelectRevision();
        }

        /// <summary>
        /// Fills the destination model's revision through SelectRevision.
        /// </summary>
        private async void btnToDatabaseSelect_Click(object sender, EventArgs e)
        {
            await _modelTo.SelectRevision();
        }

        private void btnFromFolderSelect_Click(object sender, EventArgs e)
        {
            // Fills the source folder through the model; the bound text box then shows it.
            _modelFrom.SelectFolder();
        }

        private void btnToFolderSelect_Click(object sender, EventArgs e)
        {
            _modelTo.SelectFolder();
        }

        #endregion

    }
}
