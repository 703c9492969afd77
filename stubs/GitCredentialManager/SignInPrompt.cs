// Stand-in for Git Credential Manager's OAuth sign-in UI (GitCredentialManager.Authentication.OAuth), which is not served
// here: a plain WinForms dialog that asks for the account and an access token.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GitCredentialManager.Authentication.OAuth
{
    public static class SignInPrompt
    {
        private class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }

        /// <summary>Returns the account and token entered, or null when the user cancels.</summary>
        public static (string Account, string Token)? Show(string hostName, string service, string account, IntPtr parentWindow)
        {
            using var form = new Form
            {
                Text = "Sign in to " + hostName,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(420, 170),
            };
            var info = new Label { Text = $"Sign in to {service} with your account and a personal access token.", Location = new Point(12, 12), Size = new Size(396, 34) };
            var accountLabel = new Label { Text = "Account:", Location = new Point(12, 56), AutoSize = true };
            var accountBox = new TextBox { Text = account ?? "", Location = new Point(110, 53), Width = 298 };
            var tokenLabel = new Label { Text = "Access token:", Location = new Point(12, 90), AutoSize = true };
            var tokenBox = new TextBox { UseSystemPasswordChar = true, Location = new Point(110, 87), Width = 298 };
            var ok = new Button { Text = "Sign in", DialogResult = DialogResult.OK, Location = new Point(252, 130) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 130) };
            form.Controls.AddRange(new Control[] { info, accountLabel, accountBox, tokenLabel, tokenBox, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            var result = parentWindow == IntPtr.Zero ? form.ShowDialog() : form.ShowDialog(new OwnerWindow(parentWindow));
            if (result != DialogResult.OK || string.IsNullOrWhiteSpace(tokenBox.Text))
                return null;
            return (accountBox.Text.Trim(), tokenBox.Text.Trim());
        }
    }
}
