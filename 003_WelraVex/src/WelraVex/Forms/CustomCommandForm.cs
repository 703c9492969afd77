/*
 * Builds the add/edit dialog entirely in code. It pre-fills the fields from an existing command
 * when one is given, and lets the user copy a preset's name, command and both flags into them.
 * Nothing is kept until OK passes validation. Then a new CustomCommand is built from the trimmed
 * fields and exposed through Command, which the caller should read only after a DialogResult of
 * OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    /// <summary>
    /// Add or edit one of a Folder connection's custom commands (shown in the object's context menu).
    /// </summary>
    internal class CustomCommandForm : Form
    {
        private readonly ComboBox cmbPreset;
        private readonly TextBox txtName;
        private readonly TextBox txtCommand;
        private readonly CheckBox chkAutoClose;
        private readonly CheckBox chkCommitOutput;
        private readonly Button btnOK;
        private readonly Button btnCancel;

        /// <summary>
        /// The command entered; set when the dialog closes with OK.
        /// </summary>
        public ConnectionInfo.CustomCommand Command { get; private set; }

        /// <summary>
        /// Passing null gives the Add title and empty fields.
        /// </summary>
        public CustomCommandForm() : this(null)
        {
        }

        public CustomCommandForm(ConnectionInfo.CustomCommand command)
        {
            Text = command == null ? "Add Custom Command" : "Edit Custom Command";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 220);

            var lblPreset = new Label { Text = "Preset:", Location = new Point(12, 15), AutoSize = true };
            // DropDownList makes the preset list selection-only, and DisplayMember shows each
            // preset by its DisplayName.
            cmbPreset = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(100, 12),
                Size = new Size(348, 21),
                DisplayMember = nameof(ConnectionInfo.CustomCommand.DisplayName),
            };
            cmbPreset.Items.AddRange(ConnectionInfo.CustomCommandPresets.Cast<object>().ToArray());
            // SelectionChangeCommitted fires only for a choice the user makes. So this handler
            // runs after construction, when txtName and the other fields it uses have been
            // assigned, and it overwrites whatever was typed.
            cmbPreset.SelectionChangeCommitted += (s, e) =>
            {
                if (cmbPreset.SelectedItem is ConnectionInfo.CustomCommand preset)
                {
                    txtName.Text = preset.Name;
                    txtCommand.Text = preset.Command;
                    chkAutoClose.Checked = preset.AutoClose;
                    chkCommitOutput.Checked = preset.CommitOutput;
                }
            };

            var lblName = new Label { Text = "Name:", Location = new Point(12, 48), AutoSize = true };
            txtName = new TextBox { Location = new Point(100, 45), Size = new Size(348, 20) };
            var lblCommand = new Label { Text = "Command:", Location = new Point(12, 78), AutoSize = true };
            txtCommand = new TextBox { Location = new Point(100, 75), Size = new Size(348, 20) };
            var lblHelp = new Label
            {
                Text = "Variables: %filepath %dbpath %rootdir %message",
                Location = new Point(100, 98),
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
            };
            // New commands start with auto-close ticked and commit-output unticked.
            chkAutoClose = new CheckBox { Text = "Close command window when it succeeds", Location = new Point(100, 120), AutoSize = true, Checked = true };
            chkCommitOutput = new CheckBox { Text = "Commit changes made by the command", Location = new Point(100, 143), AutoSize = true };

            // OK has no DialogResult of its own. The form closes only when btnOK_Click sets one
            // after validation, so an empty name or command keeps the dialog open.
            btnOK = new Button { Text = "OK", Location = new Point(292, 182), Size = new Size(75, 25) };
            btnOK.Click += btnOK_Click;
            // Cancel closes the dialog through its DialogResult without running any code, leaving
            // Command null.
            btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, 182), Size = new Size(75, 25) };

            Controls.AddRange(new Control[]
            {
                lblPreset, cmbPreset, lblName, txtName, lblCommand, txtCommand, lblHelp,
                chkAutoClose, chkCommitOutput, btnOK, btnCancel
            });
            // Enter goes through btnOK_Click and so through the same validation; Escape acts as
            // Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // Filled after all controls exist, overriding the checkbox defaults; the preset combo
            // is left with no selection.
            if (command != null)
            {
                txtName.Text = command.Name;
                txtCommand.Text = command.Command;
                chkAutoClose.Checked = command.AutoClose;
                chkCommitOutput.Checked = command.CommitOutput;
            }

            // Called last so that the recursive theming reaches every control added above.
            this.ApplyTheme();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(txtName.Text))
                {
                    Common.ShowWarningMessageBox("Please enter a name for the command");
                    txtName.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(txtCommand.Text))
                {
                    Common.ShowWarningMessageBox("Please enter the command to run");
                    txtCommand.Focus();
                    return;
                }

                // Name and command are trimmed, so "  build  " is stored as "build";
                // whitespace-only input was already rejected above.
                Command = new ConnectionInfo.CustomCommand(txtName.Text.Trim(), txtCommand.Text.Trim(),
                    chkAutoClose.Checked, chkCommitOutput.Checked);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A failure is logged and the dialog stays open with Command unchanged.
                ExceptionHandler.Log(ex, nameof(CustomCommandForm) + "." + nameof(btnOK_Click));
            }
        }
    }
}
