/*
 * Shows a one-line notification bar across a host form, using a StatusStrip whose Name is
 * "statusStrip". NotifyOfEvents and Notify build the bar. Hide removes the bar by that name and
 * shortens the form by the bar's height. The _shown flag records whether a bar has been added.
 * Each builder calls Hide first, so the form holds at most one bar. Click handlers on the bar's
 * labels open links, or record the billing-contact review and close the bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Logging;
using WelraVex.Utils;

namespace WelraVex.Forms
{
    /// <summary>
    /// Holds the bar state for a single host form, which is passed in and kept for the object's
    /// lifetime.
    /// </summary>
    internal class Notification
    {
        /// <summary>
        /// True from the moment a bar is built until Hide runs. Notify reads it to decide whether
        /// to keep an existing bar.
        /// </summary>
        private bool _shown;
        private readonly Form _form;

        public Notification(Form form)
        {
            _form = form;
        }

        /// <summary>
        /// Replaces any current bar with a plain text bar. Blank text leaves the form without a
        /// bar.
        /// </summary>
        private void InitializeNotification(string statusText)
        {
            // Hiding runs before the blank-text check, so a whitespace message clears an old bar
            // without adding a new one.
            if(_shown)
            {
                Hide();
            }

            if(string.IsNullOrWhiteSpace(statusText))
            {
                return;
            }

            // Set only once there is text to show, so blank input leaves _shown false.
            _shown = true;

            // 
            // Create a notification bar with the specified value
            //
            var notification = new StatusStrip();
            var status = new ToolStripStatusLabel();
            notification.SuspendLayout();
            // 
            // statusStrip
            // 
            notification.BackColor = System.Drawing.SystemColors.Info;
            notification.Items.AddRange(new ToolStripItem[] {
                        status});
            notification.LayoutStyle = ToolStripLayoutStyle.Flow;
            // The position and size are fixed values, not measured from the host form.
            notification.Location = new System.Drawing.Point(0, 179);
            // Hide finds the bar by this key, so both builders must use the same name.
            notification.Name = "statusStrip";
            notification.Size = new System.Drawing.Size(417, 20);
            notification.SizingGrip = false;
            notification.TabIndex = 22;
            // 
            // statusLabel
            // 
            status.Name = "statusLabel";
            status.Size = new System.Drawing.Size(118, 15);
            status.Text = statusText;
            status.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            status.ForeColor = SystemColors.InfoText;

            // If it contains a link, make it clickable
            if (statusText.Contains("https://"))
            {
                status.IsLink = true;
                status.LinkBehavior = LinkBehavior.AlwaysUnderline;
                status.Click += StatusLabel_Click;
            }
            // The form is not made taller here, but Hide subtracts the bar's height when it
            // removes it.
            _form.Controls.Add(notification);
            notification.ResumeLayout(false);
            notification.PerformLayout();
        }

        /// <summary>
        /// The URL to open comes from the label's text. If no link is found, the update download
        /// page opens instead. Failures are logged, not thrown.
        /// </summary>
        private void StatusLabel_Click(object sender, EventArgs e)
        {
            try
            {
                string link = (sender as ToolStripStatusLabel).Text.GetLink();

                /* If the text holds a link, open it; download and update links get download tracking */
                if (link != null)
                {
                    // Download and update links get download tracking. Any other link gets
                    // tracking parameters tagged "Notification"/"AppLink".
                    Process.Start(link.IsDownloadOrUpdateUrl() ? link.BuildDownloadUrl("notification-bar", "app-link", null) : link.AppendGaTracking("Notification", "AppLink"));
                    ApplicationLog.Trace("NotificationLink", link);
                    return;
                }

                Process.Start(Common.UpdateDownloadUrl.BuildDownloadUrl("notification-bar", "download-update", null));
                ApplicationLog.Trace("NotificationLink", Common.UpdateDownloadUrl);
                ApplicationLog.Trace("UpdateInteraction", "Bar");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Notification.StatusLabel_Click", null, true);
            }
        }

        /// <summary>
        /// Builds the billing-contact prompt: a message followed by two link labels, one to confirm
        /// the contact and one to change it.
        /// </summary>
        private void InitializeRenewalContactPrompt()
        {
            if (_shown)
            {
                Hide();
            }

            _shown = true;
            ApplicationLog.Trace("RenewalContactShown", "Bar");

            var notification = new StatusStrip();
            notification.SuspendLayout();
            notification.BackColor = SystemColors.Info;
            notification.LayoutStyle = ToolStripLayoutStyle.Flow;
            notification.Location = new Point(0, 179);
            notification.Name = "statusStrip";
            notification.Size = new Size(417, 20);
            notification.SizingGrip = false;
            notification.TabIndex = 22;

            var status = new ToolStripStatusLabel
            {
                Name = "statusLabel",
                Text = RenewalContactPrompt.Message(),
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = SystemColors.InfoText
            };

            var confirm = new ToolStripStatusLabel
            {
                Name = "renewalConfirmLabel",
                Text = "Yes, that's correct",
                IsLink = true,
                LinkBehavior = LinkBehavior.AlwaysUnderline
            };
            confirm.Click += RenewalConfirm_Click;

            var update = new ToolStripStatusLabel
            {
                Name = "renewalUpdateLabel",
                Text = "No, update it",
                IsLink = true,
                LinkBehavior = LinkBehavior.AlwaysUnderline
            };
            update.Click += RenewalUpdate_Click;

            // The items appear left to right in this order: message, confirm, update.
            notification.Items.AddRange(new ToolStripItem[] { status, confirm, update });

            _form.Controls.Add(notification);
            notification.ResumeLayout(false);
            notification.PerformLayout();
        }

        /// <summary>
        /// Records the review before hiding the bar. The thank-you box appears only after the bar
        /// is gone.
        /// </summary>
        private void RenewalConfirm_Click(object sender, EventArgs e)
        {
            try
            {
                RenewalContactPrompt.RecordReviewed();
                ApplicationLog.Trace("RenewalContactConfirmed", "Bar");
                Hide();
                Common.ShowInfoMessageBox("Thanks for confirming!");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Notification.RenewalConfirm_Click", null, true);
            }
        }

        /// <summary>
        /// Opens the contact form as a modal dialog owned by the host form.
        /// </summary>
        private void RenewalUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("RenewalContactUpdateOpen", "Bar");
                // When the license has no holder email, an empty string is passed.
                using (ContactForm form = ContactForm.UpdateBillingContact("NotificationBar", LicenseModel.Instance.Holder?.Email ?? string.Empty))
                {
                    if (form.ShowDialog(_form) == DialogResult.OK)
                    {
                        // Only an OK result marks the prompt as reviewed and removes the bar.
                        RenewalContactPrompt.RecordReviewed();
                        ApplicationLog.Trace("RenewalContactUpdateSent", "Bar");
                        Hide();
                    }
                    else
                    {
                        // Any other result leaves the bar in place, so the user can answer later.
                        ApplicationLog.Trace("RenewalContactUpdateDismissed", "Bar");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Notification.RenewalUpdate_Click", null, true);
            }
        }

        /// <summary>
        /// Notify of license expiration or new version
        /// </summary>
        public void NotifyOfEvents()
        {
            // See if License is going to expire
            string notification = ExpirationFunctions.LicenseExpirationText();

            // If License isn't expiring, see if there is a new version
            if(string.IsNullOrEmpty(notification))
            {
                // Prompt to confirm the billing contact
                // before falling through to version-update messaging.
                if (RenewalContactPrompt.ShouldShow())
                {
                    // The renewal prompt is checked only when there is no expiration text. It
                    // takes priority over the new-version check, so at most one of the three
                    // messages is shown.
                    InitializeRenewalContactPrompt();
                    return;
                }

                // .Result blocks the calling thread until the version check completes.
                notification = UpdateCheck.GetNewVersionText(true).Result;
                if(!string.IsNullOrEmpty(notification))
                {
                    // The text is logged only when a new version is reported.
                    ApplicationLog.Trace("UpdateNotify", "Bar|'" + notification + "'");
                }
            }

            // Create notification if there is anything to say
            InitializeNotification(notification);
        }

        /// <summary>
        /// Hides the Notification Bar
        /// </summary>
        public void Hide()
        {            
            // The flag is cleared even if no bar is found on the form.
            _shown = false;
            // Nothing to remove if the bar is not on the form
            if(!_form.Controls.ContainsKey("statusStrip"))
                return;

            // Get the status strip
            var control = _form.Controls["statusStrip"];

            // Store the height before removing it
            var height = control.Height;

            // Get the status strip and remove it
            _form.Controls.Remove(control);

            // Shorten the form
            _form.Height -= height;
        }

        /// <summary>
        /// Notifies user of certain events
        /// </summary>
        public void Notify(string text, bool overrideExisting = true)
        {
            // Keep an existing notification unless asked to replace it
            if (_shown && !overrideExisting) return;

            // Blank text removes the current bar.
            InitializeNotification(text);
        }
    }
}
