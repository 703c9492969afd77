namespace WelraVex.Forms
{
    partial class CommitMessageForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommitMessageForm));
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblMessage = new System.Windows.Forms.Label();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.pnlCenter = new System.Windows.Forms.Panel();
            this.chkAll = new CheckAllCheckBox();
            this.lblClickToDiff = new System.Windows.Forms.Label();
            this.lstItems = new System.Windows.Forms.ListView();
            this.colObject = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.chkStartAnotherCommit = new System.Windows.Forms.CheckBox();
            this.btnCommitChanges = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.ctxChangeItem = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxCopyName = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxCopyPath = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxDiff = new System.Windows.Forms.ToolStripMenuItem();
            this.pnlTop.SuspendLayout();
            this.pnlCenter.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.Add(this.lblMessage);
            this.pnlTop.Controls.Add(this.txtMessage);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(536, 139);
            this.pnlTop.TabIndex = 5;
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(10, 10);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(74, 13);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Log &Message:";
            // 
            // txtMessage
            // 
            this.txtMessage.AcceptsReturn = true;
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.Location = new System.Drawing.Point(10, 26);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(518, 112);
            this.txtMessage.TabIndex = 1;
            this.txtMessage.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMessage_KeyPress);
            // 
            // pnlCenter
            // 
            this.pnlCenter.Controls.Add(this.chkAll);
            this.pnlCenter.Controls.Add(this.lblClickToDiff);
            this.pnlCenter.Controls.Add(this.lstItems);
            this.pnlCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlCenter.Location = new System.Drawing.Point(0, 139);
            this.pnlCenter.Name = "pnlCenter";
            this.pnlCenter.Size = new System.Drawing.Size(536, 382);
            this.pnlCenter.TabIndex = 6;
            // 
            // chkAll
            // 
            this.chkAll.AutoSize = true;
            this.chkAll.Location = new System.Drawing.Point(16, 5);
            this.chkAll.Name = "chkAll";
            this.chkAll.Size = new System.Drawing.Size(70, 17);
            this.chkAll.TabIndex = 6;
            this.chkAll.Text = "Select &All";
            this.chkAll.ThreeState = true;
            this.chkAll.UseVisualStyleBackColor = true;
            this.chkAll.CheckStateChanged += new System.EventHandler(this.chkAll_CheckedStateChanged);
            // 
            // lblClickToDiff
            // 
            this.lblClickToDiff.AutoSize = true;
            this.lblClickToDiff.Location = new System.Drawing.Point(386, 6);
            this.lblClickToDiff.Name = "lblClickToDiff";
            this.lblClickToDiff.Size = new System.Drawing.Size(141, 13);
            this.lblClickToDiff.TabIndex = 4;
            this.lblClickToDiff.Text = "(Double-click on item for diff)";
            // 
            // lstItems
            // 
            this.lstItems.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstItems.CheckBoxes = true;
            this.lstItems.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colObject,
            this.colType,
            this.colStatus});
            this.lstItems.FullRowSelect = true;
            this.lstItems.HideSelection = false;
            this.lstItems.Location = new System.Drawing.Point(10, 26);
            this.lstItems.Name = "lstItems";
            this.lstItems.Size = new System.Drawing.Size(518, 312);
            this.lstItems.TabIndex = 3;
            this.lstItems.UseCompatibleStateImageBehavior = false;
            this.lstItems.View = System.Windows.Forms.View.Details;
            this.lstItems.ContextMenuStrip = this.ctxChangeItem;
            this.lstItems.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lstItems_KeyPress);
            this.lstItems.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lstItems_MouseDoubleClick);
            this.lstItems.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lstItems_MouseDown);
            this.lstItems.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lstItems_MouseUp);
            // 
            // colObject
            // 
            this.colObject.Text = "Object";
            this.colObject.Width = 350;
            // 
            // colType
            // 
            this.colType.Text = "Type";
            this.colType.Width = 80;
            // 
            // colStatus
            // 
            this.colStatus.Text = "Operation";
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.chkStartAnotherCommit);
            this.pnlBottom.Controls.Add(this.btnCommitChanges);
            this.pnlBottom.Controls.Add(this.btnCancel);
            this.pnlBottom.Controls.Add(this.btnSave);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 477);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(536, 44);
            this.pnlBottom.TabIndex = 7;
            // 
            // chkStartAnotherCommit
            // 
            this.chkStartAnotherCommit.AutoSize = true;
            this.chkStartAnotherCommit.Location = new System.Drawing.Point(16, 15);
            this.chkStartAnotherCommit.Name = "chkStartAnotherCommit";
            this.chkStartAnotherCommit.Size = new System.Drawing.Size(187, 17);
            this.chkStartAnotherCommit.TabIndex = 7;
            this.chkStartAnotherCommit.Text = "&Start another commit after this one";
            this.toolTip1.SetToolTip(this.chkStartAnotherCommit, "Commits the selected changes, then opens this dialog again so remaining changes can be committed.\r\nNOTE: If there are no remaining changes, this will have no effect.");
            this.chkStartAnotherCommit.UseVisualStyleBackColor = true;
            // 
            // btnCommitChanges
            // 
            this.btnCommitChanges.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCommitChanges.Location = new System.Drawing.Point(330, 9);
            this.btnCommitChanges.Name = "btnCommitChanges";
            this.btnCommitChanges.Size = new System.Drawing.Size(116, 23);
            this.btnCommitChanges.TabIndex = 4;
            this.btnCommitChanges.Text = "&Commit Changes";
            this.btnCommitChanges.UseVisualStyleBackColor = true;
            this.btnCommitChanges.Visible = false;
            this.btnCommitChanges.Click += new System.EventHandler(this.btnCommitChanges_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(452, 9);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(370, 9);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "&OK";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // ctxChangeItem
            // 
            this.ctxChangeItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxCopyName,
            this.ctxCopyPath,
            this.ctxOpen,
            this.ctxDiff});
            this.ctxChangeItem.Name = "ctxChangeItem";
            this.ctxChangeItem.Size = new System.Drawing.Size(211, 92);
            this.ctxChangeItem.Opening += new System.ComponentModel.CancelEventHandler(this.ctxChangeItem_Opening);
            // 
            // ctxCopyName
            // 
            this.ctxCopyName.Name = "ctxCopyName";
            this.ctxCopyName.Size = new System.Drawing.Size(210, 22);
            this.ctxCopyName.Text = "Copy Display Name";
            this.ctxCopyName.Click += new System.EventHandler(this.ctxCopyName_Click);
            // 
            // ctxCopyPath
            // 
            this.ctxCopyPath.Name = "ctxCopyPath";
            this.ctxCopyPath.Size = new System.Drawing.Size(210, 22);
            this.ctxCopyPath.Text = "Copy Repo Relative Path";
            this.ctxCopyPath.Click += new System.EventHandler(this.ctxCopyPath_Click);
            // 
            // ctxOpen
            // 
            this.ctxOpen.Name = "ctxOpen";
            this.ctxOpen.Size = new System.Drawing.Size(210, 22);
            this.ctxOpen.Text = "Open Latest from Repo in New Query Window";
            this.ctxOpen.Click += new System.EventHandler(this.ctxOpen_Click);
            // 
            // ctxDiff
            // 
            this.ctxDiff.Name = "ctxDiff";
            this.ctxDiff.Size = new System.Drawing.Size(210, 22);
            this.ctxDiff.Text = "Diff";
            this.ctxDiff.Click += new System.EventHandler(this.ctxDiff_Click);
            // 
            // CommitMessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(536, 521);
            this.ControlBox = false;
            this.Controls.Add(this.pnlBottom);
            this.Controls.Add(this.pnlCenter);
            this.Controls.Add(this.pnlTop);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(552, 537);
            this.Name = "CommitMessageForm";
            this.Text = "Commit Log Message";
            this.Load += new System.EventHandler(this.CommitMessageForm_Load);
            this.Shown += new System.EventHandler(this.CommitMessageForm_Shown);
            this.Resize += new System.EventHandler(this.CommitMessageForm_Resize);
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.pnlCenter.ResumeLayout(false);
            this.pnlCenter.PerformLayout();
            this.pnlBottom.ResumeLayout(false);
            this.pnlBottom.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.TextBox txtMessage;
        private System.Windows.Forms.Panel pnlCenter;
        private System.Windows.Forms.ListView lstItems;
        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.Button btnCommitChanges;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.ColumnHeader colObject;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.Label lblClickToDiff;
        private CheckAllCheckBox chkAll;
        private System.Windows.Forms.CheckBox chkStartAnotherCommit;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ContextMenuStrip ctxChangeItem;
        private System.Windows.Forms.ToolStripMenuItem ctxCopyName;
        private System.Windows.Forms.ToolStripMenuItem ctxCopyPath;
        private System.Windows.Forms.ToolStripMenuItem ctxOpen;
        private System.Windows.Forms.ToolStripMenuItem ctxDiff;
    }
}
