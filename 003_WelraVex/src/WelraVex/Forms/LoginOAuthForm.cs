/*
 * Shows a small waiting dialog and, once it is on screen, runs the credential helper's sign-in
 * asynchronously. The outcome becomes the dialog result that closes the form. The helper is
 * created on Shown and disposed when the form closes, however it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.VCS;
using WelraVex.VCS.OAuth2;

namespace WelraVex.Forms
{
    /// <summary>
    /// Waits while the host's OAuth sign-in runs (Git Credential Manager, in the browser).
    /// OK: signed in, see <see cref="Creds"/>. Abort: the user cancelled. Cancel: sign-in not possible
    /// here (the caller then asks for username and password).
    /// </summary>
    internal class LoginOAuthForm : Form
    {
        private readonly Uri _uri;
        private readonly string _oauthAccount;
        private readonly bool _skipAuthorLookup;
        private GcmHelper _gcm;

        public LoginOAuthForm(Uri uri, string oauthAccount, bool skipAuthorLookup)
        {
            _uri = uri.ThrowIfNull(nameof(uri));
            _oauthAccount = oauthAccount;
            _skipAuthorLookup = skipAuthorLookup;

            Text = "Sign in - WelraVex";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 110);

            var label = new Label
            {
                Text = $"Signing in to {uri.Host}" + (string.IsNullOrEmpty(oauthAccount) ? "" : $" as {oauthAccount}") + "...\r\nComplete the sign-in in the window or browser that opens.",
                Location = new Point(12, 12),
                Size = new Size(396, 50),
            };
            // The button only sets Abort, which closes the modal form at once. The sign-in may
            // still be running; its late result is dropped in LoginOAuthForm_Shown.
            var btnCancel = new Button { Text = "&Cancel", Location = new Point(333, 75), DialogResult = DialogResult.Abort };
            Controls.Add(label);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            Shown += LoginOAuthForm_Shown;
            // _gcm is created only in Shown, so it can still be null here.
            FormClosed += (s, e) => _gcm?.Dispose();
        }

        /// <summary>The credential of the sign-in: account, token, and the author looked up.</summary>
        public OAuthCredential Creds { get; private set; }

        /// <summary>
        /// In an async void handler, an exception that escapes would be raised on the UI thread,
        /// not in the caller, so every exception is caught here.
        /// </summary>
        private async void LoginOAuthForm_Shown(object sender, EventArgs e)
        {
            try
            {
                _gcm = new GcmHelper(this, _uri);
                var creds = await _gcm.GetCredentialsAsync(_uri, _oauthAccount, _skipAuthorLookup);
                // By now the user may have cancelled or the form may be disposed. Setting
                // DialogResult then would overwrite Abort or act on a closed form.
                if (IsDisposed || DialogResult == DialogResult.Abort)
                    return;
                Creds = creds;
                // A null credential with no exception counts as not possible here, not as a
                // cancel.
                DialogResult = creds == null ? DialogResult.Cancel : DialogResult.OK;
            }
            catch (GcmHelper.UserCanceledException)
            {
                if (!IsDisposed) DialogResult = DialogResult.Abort;
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes to the application log; the full exception
                // goes to the silent logger.
                ApplicationLog.Warn("OAuthLoginFailed", ex.GetType().Name);
                ex.LogSilently("LoginOAuthForm");
                if (!IsDisposed) DialogResult = DialogResult.Cancel;
            }
        }
    }
}
