using System.ComponentModel;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    partial class DeployForm
    {
        #region Binding Extensions

        internal static void dis(System.Windows.Forms.RadioButton rb, INotifyPropertyChanged model, string propertyName, System.Action<bool> set, System.Func<bool> get)
        {
            rb.CheckedChanged += (sender, args) => set.Invoke(rb.Checked);
            model.PropertyChanged += (sender, args) =>
            {
                rb.Checked = args.PropertyName switch
                {
                    _ when args.PropertyName == propertyName => get.Invoke(),
                    _ => rb.Checked
                };
            };
            rb.Checked = get.Invoke();
        }

        internal static void dit(System.Windows.Forms.Control c, string propertyName, object dataSource, string dataMember,
            System.Func<object, object> converter, System.Windows.Forms.DataSourceUpdateMode updateMode = System.Windows.Forms.DataSourceUpdateMode.OnValidation)
        {
            var binding = new System.Windows.Forms.Binding(propertyName, dataSource, dataMember, true, updateMode);
            binding.Format += (sender, args) => { args.Value = converter.Invoke(args.Value); };
            c.DataBindings.Add(binding);
        }

        internal static void diu(System.Windows.Forms.ComboBox c, INotifyPropertyChanged model, string propertyName, System.Action<object> set, System.Func<object> get)
        {
            model.PropertyChanged += (sender, args) =>
            {
                c.SelectedItem = args.PropertyName == propertyName ? get.Invoke() : c.SelectedItem;
            };
            c.SelectedItem = get.Invoke();
            c.SelectedIndexChanged += (sender, args) =>
            {
                set.Invoke(c.SelectedItem);
            };
        }

        internal static void div(System.Windows.Forms.Control c, INotifyPropertyChanged model, string propertyName, System.Func<bool> get)
        {
            model.PropertyChanged += (sender, args) =>
            {
                c.Visible = args.PropertyName == propertyName ? get.Invoke() : c.Visible;
            };
            c.Visible = get.Invoke();
        }

        #endregion 

        private System.ComponentModel.IContainer components = null;
        private ErrorProvider errorProvider1;
        private Button btnCancel;
        private Button btnSave;
        private TableLayoutPanel tableLayoutPanel;
        private FlowLayoutPanel flowFrom;
        private RadioButton rdoFromDatabase;
        private RadioButton rdoFromVersion;
        private RadioButton rdoFromFolder;
        private FlowLayoutPanel flowFromVersion;
        private Label label2;
        private ComboBox cmbFromVersionConnection;
        private Label lblFromVersionBranch;
        private ComboBox cmbFromVersionBranch;
        private Label label4;
        private Button btnFromVersionSelect;
        private FlowLayoutPanel flowFromFolder;
        private Label label1;
        private TextBox txtFromFolderPath;
        private FlowLayoutPanel flowFromDatabase;
        private Label label5;
        private ComboBox cmbFromDatabaseDatabase;
        private TextBox txtFromVersionPath;
        private Button btnFromFolderSelect;
        private FlowLayoutPanel flowButtons;
        private Label lblFromHeader;
        private Label lblFromInstructions;
        private FlowLayoutPanel flowTo;
        private Label lblToHeader;
        private Label label7;
        private RadioButton rdoToDatabase;
        private FlowLayoutPanel flowToDatabase;
        private Label label8;
        private ComboBox cmbToDatabaseDatabase;
        private RadioButton rdoToVersion;
        private FlowLayoutPanel flowToVersion;
        private Label label9;
        private ComboBox cmbToVersionConnection;
        private Label lblToVersionBranch;
        private ComboBox cmbToVersionBranch;
        private Label label11;
        private TextBox txtToVersionPath;
        private Button btnToDatabaseSelect;
        private RadioButton rdoToFolder;
        private FlowLayoutPanel flowToFolder;
        private Label label12;
        private TextBox txtToFolderPath;
        private Button btnToFolderSelect;
        private ToolTip toolTip1;
        private CheckBox chkValidationBypass;
        private CheckBox chkDropObjectsNotInSource;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeployForm));
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.flowTo = new System.Windows.Forms.FlowLayoutPanel();
            this.lblToHeader = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.rdoToDatabase = new System.Windows.Forms.RadioButton();
            this.flowToDatabase = new System.Windows.Forms.FlowLayoutPanel();
            this.label8 = new System.Windows.Forms.Label();
            this.cmbToDatabaseDatabase = new System.Windows.Forms.ComboBox();
            this.rdoToVersion = new System.Windows.Forms.RadioButton();
            this.flowToVersion = new System.Windows.Forms.FlowLayoutPanel();
            this.label9 = new System.Windows.Forms.Label();
            this.cmbToVersionConnection = new System.Windows.Forms.ComboBox();
            this.lblToVersionBranch = new System.Windows.Forms.Label();
            this.cmbToVersionBranch = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.txtToVersionPath = new System.Windows.Forms.TextBox();
            this.btnToDatabaseSelect = new System.Windows.Forms.Button();
            this.rdoToFolder = new System.Windows.Forms.RadioButton();
            this.flowToFolder = new System.Windows.Forms.FlowLayoutPanel();
            this.label12 = new System.Windows.Forms.Label();
            this.txtToFolderPath = new System.Windows.Forms.TextBox();
            this.btnToFolderSelect = new System.Windows.Forms.Button();
            this.flowFrom = new System.Windows.Forms.FlowLayoutPanel();
            this.lblFromHeader = new System.Windows.Forms.Label();
            this.lblFromInstructions = new System.Windows.Forms.Label();
            this.rdoFromDatabase = new System.Windows.Forms.RadioButton();
            this.flowFromDatabase = new System.Windows.Forms.FlowLayoutPanel();
            this.label5 = new System.Windows.Forms.Label();
            this.cmbFromDatabaseDatabase = new System.Windows.Forms.ComboBox();
            this.rdoFromVersion = new System.Windows.Forms.RadioButton();
            this.flowFromVersion = new System.Windows.Forms.FlowLayoutPanel();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbFromVersionConnection = new System.Windows.Forms.ComboBox();
            this.lblFromVersionBranch = new System.Windows.Forms.Label();
            this.cmbFromVersionBranch = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtFromVersionPath = new System.Windows.Forms.TextBox();
            this.btnFromVersionSelect = new System.Windows.Forms.Button();
            this.rdoFromFolder = new System.Windows.Forms.RadioButton();
            this.flowFromFolder = new System.Windows.Forms.FlowLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.txtFromFolderPath = new System.Windows.Forms.TextBox();
            this.btnFromFolderSelect = new System.Windows.Forms.Button();
            this.flowButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.chkValidationBypass = new System.Windows.Forms.CheckBox();
            this.chkDropObjectsNotInSource = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.tableLayoutPanel.SuspendLayout();
            this.flowTo.SuspendLayout();
            this.flowToDatabase.SuspendLayout();
            this.flowToVersion.SuspendLayout();
            this.flowToFolder.SuspendLayout();
            this.flowFrom.SuspendLayout();
            this.flowFromDatabase.SuspendLayout();
            this.flowFromVersion.SuspendLayout();
            this.flowFromFolder.SuspendLayout();
            this.flowButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // errorProvider1
            // 
            this.errorProvider1.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider1.ContainerControl = this;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(625, 7);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 14;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(544, 7);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 24);
            this.btnSave.TabIndex = 13;
            this.btnSave.Text = "&OK";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.ColumnCount = 2;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.Controls.Add(this.flowTo, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.flowFrom, 0, 0);
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 1;
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.Size = new System.Drawing.Size(711, 419);
            this.tableLayoutPanel.TabIndex = 17;
            // 
            // flowTo
            // 
            this.flowTo.Controls.Add(this.lblToHeader);
            this.flowTo.Controls.Add(this.label7);
            this.flowTo.Controls.Add(this.rdoToDatabase);
            this.flowTo.Controls.Add(this.flowToDatabase);
            this.flowTo.Controls.Add(this.rdoToVersion);
            this.flowTo.Controls.Add(this.flowToVersion);
            this.flowTo.Controls.Add(this.rdoToFolder);
            this.flowTo.Controls.Add(this.flowToFolder);
            this.flowTo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowTo.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowTo.Location = new System.Drawing.Point(358, 3);
            this.flowTo.Name = "flowTo";
            this.flowTo.Size = new System.Drawing.Size(350, 413);
            this.flowTo.TabIndex = 1;
            this.flowTo.WrapContents = false;
            // 
            // lblToHeader
            // 
            this.lblToHeader.AutoSize = true;
            this.lblToHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblToHeader.Location = new System.Drawing.Point(0, 3);
            this.lblToHeader.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.lblToHeader.Name = "lblToHeader";
            this.lblToHeader.Size = new System.Drawing.Size(22, 13);
            this.lblToHeader.TabIndex = 20;
            this.lblToHeader.Text = "To";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(0, 22);
            this.label7.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(208, 13);
            this.label7.TabIndex = 21;
            this.label7.Text = "What should I compare these changes to?";
            // 
            // rdoToDatabase
            // 
            this.rdoToDatabase.AutoSize = true;
            this.rdoToDatabase.Location = new System.Drawing.Point(3, 41);
            this.rdoToDatabase.Name = "rdoToDatabase";
            this.rdoToDatabase.Size = new System.Drawing.Size(133, 17);
            this.rdoToDatabase.TabIndex = 0;
            this.rdoToDatabase.TabStop = true;
            this.rdoToDatabase.Text = "Database current state";
            this.rdoToDatabase.UseVisualStyleBackColor = true;
            // 
            // flowToDatabase
            // 
            this.flowToDatabase.AutoSize = true;
            this.flowToDatabase.Controls.Add(this.label8);
            this.flowToDatabase.Controls.Add(this.cmbToDatabaseDatabase);
            this.flowToDatabase.Location = new System.Drawing.Point(24, 64);
            this.flowToDatabase.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowToDatabase.Name = "flowToDatabase";
            this.flowToDatabase.Size = new System.Drawing.Size(295, 49);
            this.flowToDatabase.TabIndex = 19;
            // 
            // label8
            // 
            this.label8.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowToDatabase.SetFlowBreak(this.label8, true);
            this.label8.Location = new System.Drawing.Point(0, 3);
            this.label8.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(183, 16);
            this.label8.TabIndex = 17;
            this.label8.Text = "Database:";
            // 
            // cmbToDatabaseDatabase
            // 
            this.cmbToDatabaseDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbToDatabaseDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowToDatabase.SetFlowBreak(this.cmbToDatabaseDatabase, true);
            this.cmbToDatabaseDatabase.FormattingEnabled = true;
            this.cmbToDatabaseDatabase.Location = new System.Drawing.Point(3, 25);
            this.cmbToDatabaseDatabase.Name = "cmbToDatabaseDatabase";
            this.cmbToDatabaseDatabase.Size = new System.Drawing.Size(289, 21);
            this.cmbToDatabaseDatabase.TabIndex = 18;
            // 
            // rdoToVersion
            // 
            this.rdoToVersion.AutoSize = true;
            this.rdoToVersion.Location = new System.Drawing.Point(3, 119);
            this.rdoToVersion.Name = "rdoToVersion";
            this.rdoToVersion.Size = new System.Drawing.Size(95, 17);
            this.rdoToVersion.TabIndex = 1;
            this.rdoToVersion.TabStop = true;
            this.rdoToVersion.Text = "Version control";
            this.rdoToVersion.UseVisualStyleBackColor = true;
            // 
            // flowToVersion
            // 
            this.flowToVersion.AutoSize = true;
            this.flowToVersion.Controls.Add(this.label9);
            this.flowToVersion.Controls.Add(this.cmbToVersionConnection);
            this.flowToVersion.Controls.Add(this.lblToVersionBranch);
            this.flowToVersion.Controls.Add(this.cmbToVersionBranch);
            this.flowToVersion.Controls.Add(this.label11);
            this.flowToVersion.Controls.Add(this.txtToVersionPath);
            this.flowToVersion.Controls.Add(this.btnToDatabaseSelect);
            this.flowToVersion.Location = new System.Drawing.Point(24, 142);
            this.flowToVersion.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowToVersion.Name = "flowToVersion";
            this.flowToVersion.Size = new System.Drawing.Size(295, 146);
            this.flowToVersion.TabIndex = 17;
            // 
            // label9
            // 
            this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowToVersion.SetFlowBreak(this.label9, true);
            this.label9.Location = new System.Drawing.Point(0, 3);
            this.label9.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(183, 16);
            this.label9.TabIndex = 17;
            this.label9.Text = "Connection:";
            // 
            // cmbToVersionConnection
            // 
            this.cmbToVersionConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbToVersionConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowToVersion.SetFlowBreak(this.cmbToVersionConnection, true);
            this.cmbToVersionConnection.FormattingEnabled = true;
            this.cmbToVersionConnection.Location = new System.Drawing.Point(3, 25);
            this.cmbToVersionConnection.Name = "cmbToVersionConnection";
            this.cmbToVersionConnection.Size = new System.Drawing.Size(289, 21);
            this.cmbToVersionConnection.TabIndex = 18;
            // 
            // lblToVersionBranch
            // 
            this.lblToVersionBranch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowToVersion.SetFlowBreak(this.lblToVersionBranch, true);
            this.lblToVersionBranch.Location = new System.Drawing.Point(0, 52);
            this.lblToVersionBranch.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.lblToVersionBranch.Name = "lblToVersionBranch";
            this.lblToVersionBranch.Size = new System.Drawing.Size(183, 16);
            this.lblToVersionBranch.TabIndex = 20;
            this.lblToVersionBranch.Text = "Branch:";
            // 
            // cmbToVersionBranch
            // 
            this.cmbToVersionBranch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbToVersionBranch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowToVersion.SetFlowBreak(this.cmbToVersionBranch, true);
            this.cmbToVersionBranch.FormattingEnabled = true;
            this.cmbToVersionBranch.Location = new System.Drawing.Point(3, 74);
            this.cmbToVersionBranch.Name = "cmbToVersionBranch";
            this.cmbToVersionBranch.Size = new System.Drawing.Size(289, 21);
            this.cmbToVersionBranch.TabIndex = 21;
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowToVersion.SetFlowBreak(this.label11, true);
            this.label11.Location = new System.Drawing.Point(0, 101);
            this.label11.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(183, 16);
            this.label11.TabIndex = 22;
            this.label11.Text = "Revision:";
            // 
            // txtToVersionPath
            // 
            this.txtToVersionPath.Enabled = false;
            this.txtToVersionPath.Location = new System.Drawing.Point(3, 123);
            this.txtToVersionPath.Name = "txtToVersionPath";
            this.txtToVersionPath.Size = new System.Drawing.Size(210, 20);
            this.txtToVersionPath.TabIndex = 25;
            // 
            // btnToDatabaseSelect
            // 
            this.btnToDatabaseSelect.Location = new System.Drawing.Point(218, 122);
            this.btnToDatabaseSelect.Margin = new System.Windows.Forms.Padding(2);
            this.btnToDatabaseSelect.Name = "btnToDatabaseSelect";
            this.btnToDatabaseSelect.Size = new System.Drawing.Size(75, 22);
            this.btnToDatabaseSelect.TabIndex = 23;
            this.btnToDatabaseSelect.Text = "Select";
            this.btnToDatabaseSelect.UseVisualStyleBackColor = true;
            this.btnToDatabaseSelect.Click += new System.EventHandler(this.btnToDatabaseSelect_Click);
            // 
            // rdoToFolder
            // 
            this.rdoToFolder.AutoSize = true;
            this.rdoToFolder.Location = new System.Drawing.Point(3, 294);
            this.rdoToFolder.Name = "rdoToFolder";
            this.rdoToFolder.Size = new System.Drawing.Size(149, 17);
            this.rdoToFolder.TabIndex = 2;
            this.rdoToFolder.TabStop = true;
            this.rdoToFolder.Text = "Folder with database state";
            this.rdoToFolder.UseVisualStyleBackColor = true;
            // 
            // flowToFolder
            // 
            this.flowToFolder.AutoSize = true;
            this.flowToFolder.Controls.Add(this.label12);
            this.flowToFolder.Controls.Add(this.txtToFolderPath);
            this.flowToFolder.Controls.Add(this.btnToFolderSelect);
            this.flowToFolder.Location = new System.Drawing.Point(24, 317);
            this.flowToFolder.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowToFolder.Name = "flowToFolder";
            this.flowToFolder.Size = new System.Drawing.Size(295, 48);
            this.flowToFolder.TabIndex = 18;
            // 
            // label12
            // 
            this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowToFolder.SetFlowBreak(this.label12, true);
            this.label12.Location = new System.Drawing.Point(3, 3);
            this.label12.Margin = new System.Windows.Forms.Padding(3);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(183, 16);
            this.label12.TabIndex = 17;
            this.label12.Text = "Folder:";
            // 
            // txtToFolderPath
            // 
            this.txtToFolderPath.Enabled = false;
            this.txtToFolderPath.Location = new System.Drawing.Point(3, 25);
            this.txtToFolderPath.Name = "txtToFolderPath";
            this.txtToFolderPath.Size = new System.Drawing.Size(210, 20);
            this.txtToFolderPath.TabIndex = 24;
            // 
            // btnToFolderSelect
            // 
            this.btnToFolderSelect.Location = new System.Drawing.Point(218, 24);
            this.btnToFolderSelect.Margin = new System.Windows.Forms.Padding(2);
            this.btnToFolderSelect.Name = "btnToFolderSelect";
            this.btnToFolderSelect.Size = new System.Drawing.Size(75, 22);
            this.btnToFolderSelect.TabIndex = 25;
            this.btnToFolderSelect.Text = "Select";
            this.btnToFolderSelect.UseVisualStyleBackColor = true;
            this.btnToFolderSelect.Click += new System.EventHandler(this.btnToFolderSelect_Click);
            // 
            // flowFrom
            // 
            this.flowFrom.Controls.Add(this.lblFromHeader);
            this.flowFrom.Controls.Add(this.lblFromInstructions);
            this.flowFrom.Controls.Add(this.rdoFromDatabase);
            this.flowFrom.Controls.Add(this.flowFromDatabase);
            this.flowFrom.Controls.Add(this.rdoFromVersion);
            this.flowFrom.Controls.Add(this.flowFromVersion);
            this.flowFrom.Controls.Add(this.rdoFromFolder);
            this.flowFrom.Controls.Add(this.flowFromFolder);
            this.flowFrom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowFrom.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowFrom.Location = new System.Drawing.Point(3, 3);
            this.flowFrom.Name = "flowFrom";
            this.flowFrom.Size = new System.Drawing.Size(349, 413);
            this.flowFrom.TabIndex = 0;
            this.flowFrom.WrapContents = false;
            // 
            // lblFromHeader
            // 
            this.lblFromHeader.AutoSize = true;
            this.lblFromHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFromHeader.Location = new System.Drawing.Point(0, 3);
            this.lblFromHeader.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.lblFromHeader.Name = "lblFromHeader";
            this.lblFromHeader.Size = new System.Drawing.Size(34, 13);
            this.lblFromHeader.TabIndex = 20;
            this.lblFromHeader.Text = "From";
            // 
            // lblFromInstructions
            // 
            this.lblFromInstructions.AutoSize = true;
            this.lblFromInstructions.Location = new System.Drawing.Point(0, 22);
            this.lblFromInstructions.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.lblFromInstructions.Name = "lblFromInstructions";
            this.lblFromInstructions.Size = new System.Drawing.Size(217, 13);
            this.lblFromInstructions.TabIndex = 21;
            this.lblFromInstructions.Text = "Where are the changes you want to deploy?";
            // 
            // rdoFromDatabase
            // 
            this.rdoFromDatabase.AutoSize = true;
            this.rdoFromDatabase.Location = new System.Drawing.Point(3, 41);
            this.rdoFromDatabase.Name = "rdoFromDatabase";
            this.rdoFromDatabase.Size = new System.Drawing.Size(133, 17);
            this.rdoFromDatabase.TabIndex = 0;
            this.rdoFromDatabase.TabStop = true;
            this.rdoFromDatabase.Text = "Database current state";
            this.rdoFromDatabase.UseVisualStyleBackColor = true;
            // 
            // flowFromDatabase
            // 
            this.flowFromDatabase.AutoSize = true;
            this.flowFromDatabase.Controls.Add(this.label5);
            this.flowFromDatabase.Controls.Add(this.cmbFromDatabaseDatabase);
            this.flowFromDatabase.Location = new System.Drawing.Point(24, 64);
            this.flowFromDatabase.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowFromDatabase.Name = "flowFromDatabase";
            this.flowFromDatabase.Size = new System.Drawing.Size(295, 49);
            this.flowFromDatabase.TabIndex = 19;
            // 
            // label5
            // 
            this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowFromDatabase.SetFlowBreak(this.label5, true);
            this.label5.Location = new System.Drawing.Point(0, 3);
            this.label5.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(183, 16);
            this.label5.TabIndex = 17;
            this.label5.Text = "Database:";
            // 
            // cmbFromDatabaseDatabase
            // 
            this.cmbFromDatabaseDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbFromDatabaseDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowFromDatabase.SetFlowBreak(this.cmbFromDatabaseDatabase, true);
            this.cmbFromDatabaseDatabase.FormattingEnabled = true;
            this.cmbFromDatabaseDatabase.Location = new System.Drawing.Point(3, 25);
            this.cmbFromDatabaseDatabase.Name = "cmbFromDatabaseDatabase";
            this.cmbFromDatabaseDatabase.Size = new System.Drawing.Size(289, 21);
            this.cmbFromDatabaseDatabase.TabIndex = 18;
            // 
            // rdoFromVersion
            // 
            this.rdoFromVersion.AutoSize = true;
            this.rdoFromVersion.Location = new System.Drawing.Point(3, 119);
            this.rdoFromVersion.Name = "rdoFromVersion";
            this.rdoFromVersion.Size = new System.Drawing.Size(95, 17);
            this.rdoFromVersion.TabIndex = 1;
            this.rdoFromVersion.TabStop = true;
            this.rdoFromVersion.Text = "Version control";
            this.rdoFromVersion.UseVisualStyleBackColor = true;
            // 
            // flowFromVersion
            // 
            this.flowFromVersion.AutoSize = true;
            this.flowFromVersion.Controls.Add(this.label2);
            this.flowFromVersion.Controls.Add(this.cmbFromVersionConnection);
            this.flowFromVersion.Controls.Add(this.lblFromVersionBranch);
            this.flowFromVersion.Controls.Add(this.cmbFromVersionBranch);
            this.flowFromVersion.Controls.Add(this.label4);
            this.flowFromVersion.Controls.Add(this.txtFromVersionPath);
            this.flowFromVersion.Controls.Add(this.btnFromVersionSelect);
            this.flowFromVersion.Location = new System.Drawing.Point(24, 142);
            this.flowFromVersion.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowFromVersion.Name = "flowFromVersion";
            this.flowFromVersion.Size = new System.Drawing.Size(295, 146);
            this.flowFromVersion.TabIndex = 17;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowFromVersion.SetFlowBreak(this.label2, true);
            this.label2.Location = new System.Drawing.Point(0, 3);
            this.label2.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(183, 16);
            this.label2.TabIndex = 17;
            this.label2.Text = "Connection:";
            // 
            // cmbFromVersionConnection
            // 
            this.cmbFromVersionConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbFromVersionConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowFromVersion.SetFlowBreak(this.cmbFromVersionConnection, true);
            this.cmbFromVersionConnection.FormattingEnabled = true;
            this.cmbFromVersionConnection.Location = new System.Drawing.Point(3, 25);
            this.cmbFromVersionConnection.Name = "cmbFromVersionConnection";
            this.cmbFromVersionConnection.Size = new System.Drawing.Size(289, 21);
            this.cmbFromVersionConnection.TabIndex = 18;
            // 
            // lblFromVersionBranch
            // 
            this.lblFromVersionBranch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowFromVersion.SetFlowBreak(this.lblFromVersionBranch, true);
            this.lblFromVersionBranch.Location = new System.Drawing.Point(0, 52);
            this.lblFromVersionBranch.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.lblFromVersionBranch.Name = "lblFromVersionBranch";
            this.lblFromVersionBranch.Size = new System.Drawing.Size(183, 16);
            this.lblFromVersionBranch.TabIndex = 20;
            this.lblFromVersionBranch.Text = "Branch:";
            // 
            // cmbFromVersionBranch
            // 
            this.cmbFromVersionBranch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbFromVersionBranch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.flowFromVersion.SetFlowBreak(this.cmbFromVersionBranch, true);
            this.cmbFromVersionBranch.FormattingEnabled = true;
            this.cmbFromVersionBranch.Location = new System.Drawing.Point(3, 74);
            this.cmbFromVersionBranch.Name = "cmbFromVersionBranch";
            this.cmbFromVersionBranch.Size = new System.Drawing.Size(289, 21);
            this.cmbFromVersionBranch.TabIndex = 21;
            this.toolTip1.SetToolTip(this.cmbFromVersionBranch, "Select a branch from the target repo (Git repositories only)");
            // 
            // label4
            // 
            this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowFromVersion.SetFlowBreak(this.label4, true);
            this.label4.Location = new System.Drawing.Point(0, 101);
            this.label4.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(183, 16);
            this.label4.TabIndex = 22;
            this.label4.Text = "Revision:";
            // 
            // txtFromVersionPath
            // 
            this.txtFromVersionPath.Enabled = false;
            this.txtFromVersionPath.Location = new System.Drawing.Point(3, 123);
            this.txtFromVersionPath.Name = "txtFromVersionPath";
            this.txtFromVersionPath.Size = new System.Drawing.Size(210, 20);
            this.txtFromVersionPath.TabIndex = 25;
            // 
            // btnFromVersionSelect
            // 
            this.btnFromVersionSelect.Location = new System.Drawing.Point(218, 122);
            this.btnFromVersionSelect.Margin = new System.Windows.Forms.Padding(2);
            this.btnFromVersionSelect.Name = "btnFromVersionSelect";
            this.btnFromVersionSelect.Size = new System.Drawing.Size(75, 22);
            this.btnFromVersionSelect.TabIndex = 23;
            this.btnFromVersionSelect.Text = "Select";
            this.btnFromVersionSelect.UseVisualStyleBackColor = true;
            this.btnFromVersionSelect.Click += new System.EventHandler(this.btnFromVersionSelect_Click);
            // 
            // rdoFromFolder
            // 
            this.rdoFromFolder.AutoSize = true;
            this.rdoFromFolder.Location = new System.Drawing.Point(3, 294);
            this.rdoFromFolder.Name = "rdoFromFolder";
            this.rdoFromFolder.Size = new System.Drawing.Size(149, 17);
            this.rdoFromFolder.TabIndex = 2;
            this.rdoFromFolder.TabStop = true;
            this.rdoFromFolder.Text = "Folder with database state";
            this.rdoFromFolder.UseVisualStyleBackColor = true;
            // 
            // flowFromFolder
            // 
            this.flowFromFolder.AutoSize = true;
            this.flowFromFolder.Controls.Add(this.label1);
            this.flowFromFolder.Controls.Add(this.txtFromFolderPath);
            this.flowFromFolder.Controls.Add(this.btnFromFolderSelect);
            this.flowFromFolder.Location = new System.Drawing.Point(24, 317);
            this.flowFromFolder.Margin = new System.Windows.Forms.Padding(24, 3, 3, 3);
            this.flowFromFolder.Name = "flowFromFolder";
            this.flowFromFolder.Size = new System.Drawing.Size(295, 48);
            this.flowFromFolder.TabIndex = 18;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.flowFromFolder.SetFlowBreak(this.label1, true);
            this.label1.Location = new System.Drawing.Point(3, 3);
            this.label1.Margin = new System.Windows.Forms.Padding(3);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(183, 16);
            this.label1.TabIndex = 17;
            this.label1.Text = "Folder:";
            // 
            // txtFromFolderPath
            // 
            this.txtFromFolderPath.Enabled = false;
            this.txtFromFolderPath.Location = new System.Drawing.Point(3, 25);
            this.txtFromFolderPath.Name = "txtFromFolderPath";
            this.txtFromFolderPath.Size = new System.Drawing.Size(210, 20);
            this.txtFromFolderPath.TabIndex = 24;
            // 
            // btnFromFolderSelect
            // 
            this.btnFromFolderSelect.Location = new System.Drawing.Point(218, 24);
            this.btnFromFolderSelect.Margin = new System.Windows.Forms.Padding(2);
            this.btnFromFolderSelect.Name = "btnFromFolderSelect";
            this.btnFromFolderSelect.Size = new System.Drawing.Size(75, 22);
            this.btnFromFolderSelect.TabIndex = 25;
            this.btnFromFolderSelect.Text = "Select";
            this.btnFromFolderSelect.UseVisualStyleBackColor = true;
            this.btnFromFolderSelect.Click += new System.EventHandler(this.btnFromFolderSelect_Click);
            // 
            // flowButtons
            // 
            this.flowButtons.AutoSize = true;
            this.flowButtons.Controls.Add(this.btnCancel);
            this.flowButtons.Controls.Add(this.btnSave);
            this.flowButtons.Controls.Add(this.chkValidationBypass);
            this.flowButtons.Controls.Add(this.chkDropObjectsNotInSource);
            this.flowButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowButtons.Location = new System.Drawing.Point(0, 381);
            this.flowButtons.Name = "flowButtons";
            this.flowButtons.Padding = new System.Windows.Forms.Padding(4);
            this.flowButtons.Size = new System.Drawing.Size(711, 38);
            this.flowButtons.TabIndex = 18;
            // 
            // chkValidationBypass
            // 
            this.chkValidationBypass.AutoSize = true;
            this.chkValidationBypass.Location = new System.Drawing.Point(321, 10);
            this.chkValidationBypass.Margin = new System.Windows.Forms.Padding(6);
            this.chkValidationBypass.Name = "chkValidationBypass";
            this.chkValidationBypass.Size = new System.Drawing.Size(214, 17);
            this.chkValidationBypass.TabIndex = 15;
            this.chkValidationBypass.Text = "Bypass validation checks (experimental)";
            this.chkValidationBypass.UseVisualStyleBackColor = true;
            // 
            // chkDropObjectsNotInSource
            // 
            this.chkDropObjectsNotInSource.AutoSize = true;
            this.chkDropObjectsNotInSource.Checked = true;
            this.chkDropObjectsNotInSource.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDropObjectsNotInSource.Location = new System.Drawing.Point(163, 10);
            this.chkDropObjectsNotInSource.Margin = new System.Windows.Forms.Padding(6);
            this.chkDropObjectsNotInSource.Name = "chkDropObjectsNotInSource";
            this.chkDropObjectsNotInSource.Size = new System.Drawing.Size(146, 17);
            this.chkDropObjectsNotInSource.TabIndex = 16;
            this.chkDropObjectsNotInSource.Text = "Drop objects not in source";
            this.chkDropObjectsNotInSource.UseVisualStyleBackColor = true;
            // 
            // DeployForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(711, 419);
            this.Controls.Add(this.flowButtons);
            this.Controls.Add(this.tableLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeployForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Deploy Changes (experimental)";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SwitchBranchForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.tableLayoutPanel.ResumeLayout(false);
            this.flowTo.ResumeLayout(false);
            this.flowTo.PerformLayout();
            this.flowToDatabase.ResumeLayout(false);
            this.flowToVersion.ResumeLayout(false);
            this.flowToVersion.PerformLayout();
            this.flowToFolder.ResumeLayout(false);
            this.flowToFolder.PerformLayout();
            this.flowFrom.ResumeLayout(false);
            this.flowFrom.PerformLayout();
            this.flowFromDatabase.ResumeLayout(false);
            this.flowFromVersion.ResumeLayout(false);
            this.flowFromVersion.PerformLayout();
            this.flowFromFolder.ResumeLayout(false);
            this.flowFromFolder.PerformLayout();
            this.flowButtons.ResumeLayout(false);
            this.flowButtons.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
