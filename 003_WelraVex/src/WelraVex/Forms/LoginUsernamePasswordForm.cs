/*
 * Collects a username, a password or token, and a remember choice for the given URL; the caller
 * reads the three properties after the dialog returns OK. Both buttons close the form through
 * their DialogResult with no checks, so empty fields can come back.
 */
using System;
using System.Drawing;
using System.Security;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
    /// <summary>Asks for username and password (or personal access token) for a repository URL.</summary>
    internal class LoginUsernamePasswordForm : Form
    {
        private readonly TextBox txtUsername;
        private readonly TextBox txtPassword;
        private readonly CheckBox chkRemember;

        /// <param name="kind">What is signed in to, e.g. "git" or "tfvc" (shown in the title).</param>
        public LoginUsernamePasswordForm(string kind, string url, string username = null)
        {
            Text = $"Sign in ({kind}) - WelraVex";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 170);

            Controls.Add(new Label { Text = url, Location = new Point(12, 10), Size = new Size(396, 20), AutoEllipsis = true });
            // Each label is added just before its text box. Its & access key then moves focus to
            // that box, the next control in tab order.
            Controls.Add(new Label { Text = "&Username:", Location = new Point(12, 40), Size = new Size(110, 20) });
            txtUsername = new TextBox { Location = new Point(125, 37), Size = new Size(283, 20), Text = username ?? string.Empty };
            Controls.Add(txtUsername);
            Controls.Add(new Label { Text = "&Password / token:", Location = new Point(12, 70), Size = new Size(110, 20) });
            txtPassword = new TextBox { Location = new Point(125, 67), Size = new Size(283, 20), UseSystemPasswordChar = true };
            Controls.Add(txtPassword);
            // Remember starts ticked.
            chkRemember = new CheckBox { Text = "&Remember", Location = new Point(125, 97), Size = new Size(200, 20), Checked = true };
            Controls.Add(chkRemember);

            var btnOK = new Button { Text = "OK", Location = new Point(252, 132), DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(333, 132), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // Focus is set on Shown, once the controls are visible. When a username is already
            // filled in, the cursor goes straight to the password box.
            Shown += (s, e) => (string.IsNullOrEmpty(txtUsername.Text) ? txtUsername : txtPassword).Focus();
        }

        /// <summary>
        /// Trimmed on read; the password is passed on exactly as typed.
        /// </summary>
        public string Username => txtUsername.Text.Trim();

        /// <summary>
        /// Calls ToSecureString on the box's current text on every read.
        /// </summary>
        public SecureString Password => txtPassword.Text.ToSecureString();

        public bool Remember => chkRemember.Checked;
    }
}
