/*
 * Lets the user switch a Git repository to an existing branch, or create a new branch from an
 * existing one and switch to it. SwitchBranchForm.Open shows a progress window and has the model
 * load the branches into two binding lists. It then shows the modal form bound to that model and,
 * on OK, calls the model's Save, which reopens the repository and switches. The form and model
 * share state through the model's properties: the combo boxes write the selections, and data
 * bindings enable controls from the computed properties. LoadBranches must finish before the form
 * is built, because the constructor matches the initial selection against the loaded list.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
	/// <summary>
	/// Holds the dialog's selection state; SetField is given the names of dependent computed
	/// properties so bound controls refresh when an input changes.
	/// </summary>
	internal class SwitchBranchFormModel : PropertyChangedBase
	{
		/// <summary>
		/// Sentinel combo values: the placeholder marks an entry that is not a real branch, and the
		/// new value asks for a branch to be created.
		/// </summary>
		public const string PLACEHOLDER_VALUE = "[invalid]";
		public const string NEW_BRANCH_VALUE = "[new]";
		private readonly ConnectionInfo _connection;
		private string _selectedBranch;
		private string _newBranchName;
		private string _newBranchFromBranchName;

		public string SelectedBranch
		{
			get => _selectedBranch;
			set => SetField(ref _selectedBranch, value, new[] { nameof(IsSelectionProbablyValid), nameof(IsNewBranchCreationRequested) });
		}

		public string NewBranchName
		{
			get => _newBranchName;
			set => SetField(ref _newBranchName, value, new[] { nameof(IsSelectionProbablyValid) });
		}

		public string NewFromBranchName
		{
			get => _newBranchFromBranchName;
			set => SetField(ref _newBranchFromBranchName, value);
		}

		public string Resource => _connection.Database;
		public BindingList<Entry> Branches { get; }
		public BindingList<Entry> NewFromBranches { get; }
		/// <summary>
		/// Does not check that the branch exists. Example: "[new]" with NewBranchName "  " gives
		/// false, "[new]" with "feature" gives true, "main" gives true.
		/// </summary>
		public bool IsSelectionProbablyValid => !string.IsNullOrWhiteSpace(SelectedBranch) && SelectedBranch != PLACEHOLDER_VALUE && (SelectedBranch != NEW_BRANCH_VALUE || !string.IsNullOrWhiteSpace(NewBranchName));
		public bool IsNewBranchCreationRequested => SelectedBranch == NEW_BRANCH_VALUE;

		public SwitchBranchFormModel(ConnectionInfo connection)
		{
			this._connection = connection;
			// Both selections start as the connection's current branch; the form later maps them
			// onto the loaded list through FindMatchingBranch.
			SelectedBranch = connection.Branch;
			NewFromBranchName = connection.Branch;

			// Both lists start with a single placeholder entry so the combos show something that
			// cannot be saved while loading.
			Branches = new BindingList<Entry> { new Entry("Loading...", PLACEHOLDER_VALUE) };
			NewFromBranches = new BindingList<Entry>() { new Entry("Loading...", PLACEHOLDER_VALUE) };

		}

		/// <summary>
		/// Returns null for null input. Keeps only the text after the last '/', so "origin/main"
		/// and "feature/main" both become "main". It then matches case-insensitively and returns
		/// the list's own spelling, or null when nothing matches.
		/// </summary>
		public string FindMatchingBranch(string branchName)
		{
			if (branchName == null)
				return branchName;
			if (branchName.Contains('/'))
				branchName = branchName.Split('/').Last();

			return Branches.FirstOrDefault(x => x.Value.Equals(branchName, StringComparison.OrdinalIgnoreCase))?.Value;
		}

		public async Task<Envelope> LoadBranches(IWin32Window parentWindow, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken)
		{
			if (_connection.Type == VersionControlSystem.VCS_Type.Git)
			{
				// Removes the "Loading..." placeholders before filling.
				Branches.Clear();
				NewFromBranches.Clear();
				using var repo = await LibGit2SharpRepo.Open(_connection, progress, cancellationToken, parentWindow: parentWindow);

				progress.Report("Reading branches...", CommitProgressForm.MessageType.Reading, "ReadingBranches");
				foreach (var branch in repo.GetBranches(true, removeRemoteName: true, excludeHead: true))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// The display shows the short and canonical names; the value kept for
					// switching is the short name.
					var entry = new Entry(branch.Name + " (" + branch.CanonicalName + ")", branch.Name);
					this.Branches.Add(entry);
					this.NewFromBranches.Add(entry);
				}

				// An empty list gets one unselectable message. Otherwise a prompt entry goes first
				// and the create entry last. NewFromBranches gets neither, so only real branches
				// can be a base.
				if (this.Branches.Count == 0)
				{
					this.Branches.Add(new Entry("Repo not initialized. Please commit something first.", PLACEHOLDER_VALUE));
				}
				else
				{
					this.Branches.Insert(0, new Entry("Please select a branch", PLACEHOLDER_VALUE));
					this.Branches.Add(new Entry("Create a new branch...", NEW_BRANCH_VALUE));
				}

				if (this.NewFromBranches.Count == 0)
				{
					this.NewFromBranches.Add(new Entry("Repo not initialized. Please commit something first.", PLACEHOLDER_VALUE));
				}

				progress.Report("Reading branches...done.", CommitProgressForm.MessageType.Reading, "ReadingBranches");
				return Envelope.Success();
			}
			else
			{
				throw new NotImplementedException("Repo type not yet supported here");
			}
		}

		public async Task<Envelope> Save(IWin32Window parentWindow, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken)
		{
			// Repeats the check that enables the OK button, so a bypassed button still cannot save
			// an invalid selection.
			if (!IsSelectionProbablyValid)
				return Envelope.Failure("No valid branch selected", false);

			if (_connection.Type == VersionControlSystem.VCS_Type.Git)
			{
				using var repo = await LibGit2SharpRepo.Open(_connection, progress, cancellationToken, parentWindow: parentWindow);
				// For a new branch, the value returned by CreateBranch is what gets switched to;
				// otherwise the selected existing name is used.
				var branch = IsNewBranchCreationRequested ? repo.CreateBranch(NewBranchName, fromBranchName: NewFromBranchName) : SelectedBranch;
				repo.SwitchBranch(branch);
				return Envelope.Success();
			}
			else
			{
				throw new NotImplementedException("Repo type not yet supported here");
			}
		}


		/// <summary>
		/// Display is what the combo shows; Value is what is written back to the model.
		/// </summary>
		public record Entry(string Display, string Value);
	}

	public class SwitchBranchForm : Form
	{
		private readonly SwitchBranchFormModel _model;
		private IContainer components;
		private Label lblPromptDatabase;
		private ErrorProvider errorProvider1;
		private ComboBox cmbBranch;
		private TextBox txtDatabase;
		private Button btnCancel;
		private Button btnSave;
		private Label lblPromptPath;
		private Panel pnlNew;
		private Label label1;
		private TextBox txtNewName;
		private ComboBox cmbNewBasedOn;
		private Label label2;

		/// <summary>
		/// Returns true only when Save succeeds. A dialog closed without OK is thrown as
		/// OperationCanceledException so it takes the same catch and finally path as any failure.
		/// </summary>
		internal static async Task<bool> Open(SwitchBranchFormModel model)
		{
			ApplicationLog.Trace("SwitchOpen");
			var progressWindow = new CommitProgressForm("Switch Branch", out var cancellationToken);
			var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);

			progressWindow.Show();
			var result = Envelope.Failure("Unknown error");
			try
			{
				// If loading fails, the form is never shown; the finally block still logs the
				// outcome and completes the progress window.
				result = await ErrorDialog.Try(() => model.LoadBranches(progressWindow, progress, cancellationToken), ErrorContext.VCS, progressWindow, new AdditionalInformation());
				if (!result.IsSuccessful)
					return false;

				var self = new SwitchBranchForm(model);
				if (self.ShowDialog(progressWindow) != DialogResult.OK)
					throw new OperationCanceledException();

				ApplicationLog.Trace("SwitchSaveStart");
				result = await model.Save(parentWindow: progressWindow, progress, cancellationToken);
				return result.IsSuccessful;
			}
			catch (Exception ex)
			{
				result = Envelope.Failure(ex);
				// Exceptions judged routine, such as cancellations, skip the exception log; all
				// others are logged one by one, inner ones included.
				if (!ex.IsRoutine())
				{
					foreach (var e in ex.GetAllExceptions(false))
					{
						ExceptionHandler.Log(e, "Switch");
					}
				}

				return false;
			}
			finally
			{
				if (result.IsSuccessful)
					ApplicationLog.Debug("SwitchSaveSuccess", result.Error);
				else if (result.IsCancellation == true)
					ApplicationLog.Debug("SwitchCancel", result.Error);
				else
					ApplicationLog.Error("SwitchFail", result.Error);

				// Completes the progress window with a message type that mirrors the log level
				// chosen above.
				await progressWindow.Done(result.IsSuccessful switch
				{
					true => new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Complete, "Operation successful."),
					_ when result.IsCancellation == true => new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Cancel, result.Error),
					_ => new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Error, result.Error),
				});
			}
		}

		private SwitchBranchForm(SwitchBranchFormModel model)
		{
			InitializeComponent();
			this.ApplyTheme();

			// Defaults to Cancel so any close other than the OK button reads as a cancellation.
			DialogResult = DialogResult.Cancel;
			_model = model;
			txtDatabase.Text = _model.Resource;
			// OnPropertyChanged pushes each keystroke into NewBranchName, so the OK button enables
			// as soon as a non-blank name is typed.
			txtNewName.DataBindings.Add("Text", _model, nameof(SwitchBranchFormModel.NewBranchName), formattingEnabled: true, DataSourceUpdateMode.OnPropertyChanged);
			pnlNew.DataBindings.Add("Enabled", this._model, nameof(SwitchBranchFormModel.IsNewBranchCreationRequested));
			btnSave.DataBindings.Add("Enabled", this._model, nameof(SwitchBranchFormModel.IsSelectionProbablyValid));

			cmbBranch.DataSource = _model.Branches;
			cmbBranch.DisplayMember = nameof(SwitchBranchFormModel.Entry.Display);
			cmbBranch.ValueMember = nameof(SwitchBranchFormModel.Entry.Value);
			cmbNewBasedOn.DataSource = _model.NewFromBranches;
			cmbNewBasedOn.DisplayMember = nameof(SwitchBranchFormModel.Entry.Display);
			cmbNewBasedOn.ValueMember = nameof(SwitchBranchFormModel.Entry.Value);

			// DataSource must be set before these run. The handlers are attached only after the
			// initial selection, so each is called once by hand.
			SetComboBoxValueManually();
			SetFromComboBoxValueManually();

			void SetComboBoxValueManually()
			{
				// "" is used when no branch matches; if that leaves no selection, index 0 is
				// taken, which is the prompt or message entry.
				cmbBranch.SelectedValue = _model.FindMatchingBranch(_model.SelectedBranch) ?? "";
				if (cmbBranch.SelectedValue == null)
					cmbBranch.SelectedIndex = 0;
				// Writes the combo's actual value back, because the value found may differ in
				// casing or be replaced by entry 0.
				cmbBranch_SelectedIndexChanged(this, EventArgs.Empty);
				cmbBranch.SelectedIndexChanged += cmbBranch_SelectedIndexChanged;
			}
			void SetFromComboBoxValueManually()
			{
				cmbNewBasedOn.SelectedValue = _model.FindMatchingBranch(_model.NewFromBranchName) ?? "";
				if (cmbNewBasedOn.SelectedValue == null)
					cmbNewBasedOn.SelectedIndex = 0;
				cmbNewBasedOn_SelectedIndexChanged(this, EventArgs.Empty);
				cmbNewBasedOn.SelectedIndexChanged += cmbNewBasedOn_SelectedIndexChanged;
			}
		}

		private void SwitchBranchForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				// Any result other than OK, including one set by the framework, is forced to
				// Cancel.
				if (DialogResult != DialogResult.OK)
					DialogResult = DialogResult.Cancel;
			}
			catch (Exception ex) { ExceptionHandler.Log(ex, nameof(SwitchBranchForm_FormClosing)); }
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Escape closes without touching DialogResult, so the dialog reports Cancel.
			if (keyData == Keys.Escape)
			{
				Close();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void cmbBranch_SelectedIndexChanged(object sender, EventArgs e)
		{
			// No selection becomes "", which IsSelectionProbablyValid rejects.
			_model.SelectedBranch = cmbBranch.SelectedValue?.ToString() ?? "";
		}

		private void cmbNewBasedOn_SelectedIndexChanged(object sender, EventArgs e)
		{
			_model.NewFromBranchName = cmbNewBasedOn.SelectedValue?.ToString() ?? "";
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			try
			{
				DialogResult = DialogResult.OK;
				Close();
			}
			catch (Exception ex) { ExceptionHandler.Log(ex, nameof(btnSave_Click)); }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// pnlNew starts disabled here, but the constructor's binding then controls it; FormClosing
		/// is also wired here.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(SwitchBranchForm));
			this.lblPromptDatabase = new Label();
			this.errorProvider1 = new ErrorProvider(this.components);
			this.cmbBranch = new ComboBox();
			this.txtDatabase = new TextBox();
			this.btnCancel = new Button();
			this.btnSave = new Button();
			this.lblPromptPath = new Label();
			this.pnlNew = new Panel();
			this.label1 = new Label();
			this.txtNewName = new TextBox();
			this.cmbNewBasedOn = new ComboBox();
			this.label2 = new Label();
			((ISupportInitialize)(this.errorProvider1)).BeginInit();
			this.pnlNew.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblPromptDatabase
			// 
			this.lblPromptDatabase.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.lblPromptDatabase.Location = new System.Drawing.Point(9, 9);
			this.lblPromptDatabase.Name = "lblPromptDatabase";
			this.lblPromptDatabase.Size = new System.Drawing.Size(294, 16);
			this.lblPromptDatabase.TabIndex = 4;
			this.lblPromptDatabase.Text = "Switch this database:";
			// 
			// errorProvider1
			// 
			this.errorProvider1.BlinkStyle = ErrorBlinkStyle.NeverBlink;
			this.errorProvider1.ContainerControl = this;
			// 
			// cmbBranch
			// 
			this.cmbBranch.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.cmbBranch.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbBranch.FormattingEnabled = true;
			this.cmbBranch.Location = new System.Drawing.Point(12, 82);
			this.cmbBranch.Name = "cmbBranch";
			this.cmbBranch.Size = new System.Drawing.Size(290, 21);
			this.cmbBranch.TabIndex = 5;
			// 
			// txtDatabase
			// 
			this.txtDatabase.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.txtDatabase.Enabled = false;
			this.txtDatabase.Location = new System.Drawing.Point(12, 28);
			this.txtDatabase.Name = "txtDatabase";
			this.txtDatabase.Size = new System.Drawing.Size(290, 20);
			this.txtDatabase.TabIndex = 6;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(228, 223);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 14;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnSave
			// 
			this.btnSave.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.btnSave.DialogResult = DialogResult.OK;
			this.btnSave.Location = new System.Drawing.Point(148, 223);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(75, 24);
			this.btnSave.TabIndex = 13;
			this.btnSave.Text = "&OK";
			this.btnSave.UseVisualStyleBackColor = true;
			// 
			// lblPromptPath
			// 
			this.lblPromptPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.lblPromptPath.Location = new System.Drawing.Point(9, 63);
			this.lblPromptPath.Name = "lblPromptPath";
			this.lblPromptPath.Size = new System.Drawing.Size(294, 16);
			this.lblPromptPath.TabIndex = 15;
			this.lblPromptPath.Text = "To use this branch:";
			// 
			// pnlNew
			// 
			this.pnlNew.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.pnlNew.Controls.Add(this.label1);
			this.pnlNew.Controls.Add(this.txtNewName);
			this.pnlNew.Controls.Add(this.cmbNewBasedOn);
			this.pnlNew.Controls.Add(this.label2);
			this.pnlNew.Enabled = false;
			this.pnlNew.Location = new System.Drawing.Point(0, 114);
			this.pnlNew.Name = "pnlNew";
			this.pnlNew.Size = new System.Drawing.Size(316, 99);
			this.pnlNew.TabIndex = 16;
			// 
			// label1
			// 
			this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(9, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(294, 16);
			this.label1.TabIndex = 19;
			this.label1.Text = "Base the new branch on this existing branch:";
			// 
			// txtNewName
			// 
			this.txtNewName.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.txtNewName.Location = new System.Drawing.Point(12, 21);
			this.txtNewName.Name = "txtNewName";
			this.txtNewName.Size = new System.Drawing.Size(290, 20);
			this.txtNewName.TabIndex = 18;
			// 
			// cmbNewBasedOn
			// 
			this.cmbNewBasedOn.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.cmbNewBasedOn.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbNewBasedOn.FormattingEnabled = true;
			this.cmbNewBasedOn.Location = new System.Drawing.Point(12, 75);
			this.cmbNewBasedOn.Name = "cmbNewBasedOn";
			this.cmbNewBasedOn.Size = new System.Drawing.Size(290, 21);
			this.cmbNewBasedOn.TabIndex = 17;
			// 
			// label2
			// 
			this.label2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.label2.Location = new System.Drawing.Point(9, 2);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(294, 16);
			this.label2.TabIndex = 16;
			this.label2.Text = "Come up with a clever name for your new branch:";
			// 
			// SwitchBranchForm
			// 
			this.AcceptButton = this.btnSave;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoValidate = AutoValidate.EnableAllowFocusChange;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(315, 259);
			this.Controls.Add(this.pnlNew);
			this.Controls.Add(this.lblPromptPath);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.txtDatabase);
			this.Controls.Add(this.cmbBranch);
			this.Controls.Add(this.lblPromptDatabase);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SwitchBranchForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Switch To Branch";
			this.FormClosing += SwitchBranchForm_FormClosing;
			((ISupportInitialize)(this.errorProvider1)).EndInit();
			this.pnlNew.ResumeLayout(false);
			this.pnlNew.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
