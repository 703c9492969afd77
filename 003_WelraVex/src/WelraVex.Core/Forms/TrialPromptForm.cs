/*
 * Shows a license prompt in one of three modes, picked by the PromptMode passed to the
 * constructor. The mode decides which of three overlapping content panels is visible, which
 * bottom-left button is visible and which button Enter triggers. In the renewal mode the
 * constructor fills the texts from LicenseModel (subscription or not, and the cutoff date), and
 * AdjustUpgradeLayout places those labels by hand. The link and button handlers add tracking or
 * download parameters to an address, pass it to Process.Start, record a trace event and hand any
 * exception to ExceptionHandler; the support link opens a mail address instead.
 */
using System;
using WelraVex;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Logging;
using WelraVex.Utils;
using System.Diagnostics;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    internal class TrialPromptForm : Form
    {
        /// <summary>
        /// Selects the content of the prompt: StartTrial shows the trial text,
        /// TrialExpiredPurchasePro shows the purchase text, and UpgradeWindowExceeded shows the
        /// renewal panel. Any other value falls through to the StartTrial branch in the constructor
        /// and in TrialPromptForm_Shown.
        /// </summary>
        public enum PromptMode
        {
            StartTrial = 0,
            TrialExpiredPurchasePro = 1,
            UpgradeWindowExceeded = 2
        }

        /// <summary>
        /// Fixed at construction and read again in TrialPromptForm_Shown to choose which button
        /// gets focus, so both places must agree on the mode's visible button.
        /// </summary>
        private readonly PromptMode _mode;

        // Created on first layout of the upgrade panel; holds the text that
        // follows the link in the "Visit [link] ..." sentence.
        private Label _lblUpVisitTail;

        // Text shown after the link in the upgrade-window-exceeded sentence.
        private string _upVisitTail = string.Empty;

        private System.ComponentModel.IContainer components = null;
        private Button btnOK;
        private Button btnLicense;
        private Panel panel1;
        private Panel panel2;
        private Button btnStartTrial;
        private Panel pnlTrialText;
        private Label lblMessage;
        private LinkLabel lnkTrial;
        private Label label2;
        private Button btnPurchasePro;
        private Panel pnlPro_TrialExpired;
        private Label label3;
        private LinkLabel lnkPro;
        private Label label4;
        private Label label5;
        private Label label1;
        private GroupBox grpExt;
        private Button btnExt;
        private Label label6;
        private Button btnDownloadCompat;
        private Panel pnlUpgrade;
        private Label lblUpTitle;
        private Label lblUpBody;
        private Label lblUpVisit;
        private LinkLabel lnkUp;
        private Label lblSupport;
        private LinkLabel lnkSupport;

        /// <summary>
        /// InitializeComponent must run before the mode branches, because they set Visible, Text
        /// and AcceptButton on the designer-created controls. ApplyTheme also runs before any text
        /// or size changes.
        /// </summary>
        public TrialPromptForm(PromptMode mode)
        {
            _mode = mode;
            InitializeComponent();
            this.ApplyTheme();

            // Hides the trial panel and its button, shows the purchase panel and its button, and
            // makes Purchase the Enter button.
            if (_mode == PromptMode.TrialExpiredPurchasePro)
            {
                pnlTrialText.Visible = false;
                btnStartTrial.Visible = false;
                pnlPro_TrialExpired.Visible = true;
                btnPurchasePro.Visible = true;
                this.AcceptButton = btnPurchasePro;
                // The extended-trial group is offered only when all of these hold: the trial has
                // expired, the trial type is Auto, and a last commit time is recorded that lies
                // more than seven whole days in the past.
                if (LicenseModel.Instance.IsExpiredTrial)
                {
                    if (LicenseModel.Instance.TrialInfo?.Type == TrialType.Auto)
                    {
                        if (Settings.CurrentSettings.LastCommit.HasValue)
                        {
                            // TimeSpan.Days truncates, so 7 days and 23 hours gives 7 and the
                            // group stays hidden, while 8 days gives 8 and shows it. The Visible
                            // check keeps the height from being added twice.
                            if ((DateTimeOffset.Now - Settings.CurrentSettings.LastCommit.Value).Days > 7 &&
                                !grpExt.Visible)
                            {
                                grpExt.Visible = true;
                                // The form grows by 1.1 times the group's height. With the
                                // designer height of 68 this is 74.8, which the int cast truncates
                                // to 74 pixels.
                                this.Height = this.Height + (int)(grpExt.Height * 1.1);
                            }
                        }
                    }
                }
            }
            else if (_mode == PromptMode.UpgradeWindowExceeded)
            {
                // Renewal prompt, two variants by license shape:
                //   - subscription: "Your subscription ended on <cutoff>." + Purchase.
                //   - perpetual:    "...entitles you to versions released on or
                //     before <cutoff>." + Download Compatible Version.
                pnlTrialText.Visible = false;
                pnlPro_TrialExpired.Visible = false;
                pnlUpgrade.Visible = true;
                btnStartTrial.Visible = false;

                // Both renewal variants show the same cutoff date but differ in wording, link
                // target and button. The link text later doubles as the address that
                // lnkUp_LinkClicked opens.
                bool isSub = LicenseModel.Instance.IsSubscription;
                DateTime cutoff = LicenseModel.Instance.UpgradeCutoffDate;
                if (isSub)
                {
                    lblUpTitle.Text = "Your subscription ended on " + cutoff.ToShortDateString() + ".";
                    lblUpBody.Text = "To continue using paid features, renew your subscription. If you have an active subscription, please check the email account on your license. New license keys are sent automatically after renewal.";
                    lblUpVisit.Text = "Visit ";
                    lnkUp.Text = "https://www.vendor.example/buy/";
                    _upVisitTail = " or click \"Purchase\" below to renew.";
                    btnPurchasePro.Visible = true;
                    btnDownloadCompat.Visible = false;
                    this.AcceptButton = btnPurchasePro;
                }
                else
                {
                    lblUpTitle.Text = "This release is newer than your license covers.";
                    lblUpBody.Text = "Your perpetual license entitles you to versions released on or before " + cutoff.ToShortDateString() + ". To continue, download a compatible version.";
                    lblUpVisit.Text = "Visit ";
                    // Because this address is also the link's target, lnkUp_LinkClicked recognises
                    // it with IsDownloadOrUpdateUrl and builds a download URL instead of a tracked
                    // one.
                    lnkUp.Text = Common.UpdateDownloadUrl;
                    _upVisitTail = " or click \"Download Compatible Version\" below.";
                    btnPurchasePro.Visible = false;
                    btnDownloadCompat.Visible = true;
                    this.AcceptButton = btnDownloadCompat;
                }

                lblSupport.Text = "If you believe you've received this in error, contact ";
                lnkSupport.Text = "support@vendor.example";

                // Lays out the renewal panel. AdjustUpgradeLayout returns at once while pnlUpgrade
                // does not report itself visible, so TrialPromptForm_Shown runs it again.
                AdjustUpgradeLayout();
            }
            else
            {
                // Default StartTrial layout: the trial text panel and Start Free Trial button,
                // with that button as the Enter button.
                pnlTrialText.Visible = true;
                btnStartTrial.Visible = true;
                pnlPro_TrialExpired.Visible = false;
                btnPurchasePro.Visible = false;
                this.AcceptButton = btnStartTrial;
            }
        }

        /// <summary>
        /// Runs for every mode, even though the trial text panel is only visible in StartTrial
        /// mode. If anything fails, the error is logged and the form closes.
        /// </summary>
        private void TrialPromptForm_Load(object sender, EventArgs e)
        {
            try
            {
                lnkTrial.Text = "https://www.vendor.example/trial/";
                // label2 carries the full sentence including the address as plain text. lnkTrial
                // sits on the same row at x 33, just after "Visit ", so its clickable text covers
                // the address part of label2.
                label2.Text = "Visit " + lnkTrial.Text + "   or click \"Start Free Trial\" below to begin.";
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.TrialPromptForm_Load", null, true);
                Close();
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnOK_Click", null, true);
            }
        }

        /// <summary>
        /// Disables the four buttons while the import dialog is open so none can be clicked a
        /// second time. If the import succeeds the form closes; otherwise the buttons are enabled
        /// again and the prompt stays open.
        /// </summary>
        private void btnLicense_Click(object sender, EventArgs e)
        {
            try
            {
                btnPurchasePro.Enabled = false;
                btnStartTrial.Enabled = false;
                btnLicense.Enabled = false;
                btnOK.Enabled = false;
                ApplicationLog.Trace("PromptLicenseButton");
                // A true result means a key was imported. After Close, the re-enabling lines below
                // still run on the closing form.
                var result = LicenseModel.ShowImportLicenseKeyDialog();
                if (result)
                {
                    this.Close();
                }

                btnLicense.Enabled = true;
                btnOK.Enabled = true;
                btnPurchasePro.Enabled = true;
                btnStartTrial.Enabled = true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "btnLicense_Click", null, true);
            }
        }

        private void lnkTrial_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Both the trial link and the Start Free Trial button open the same trial page;
                // only the last tracking argument and the trace detail differ, so the two clicks
                // can be told apart.
                Process.Start(WelraVex.Extensions.Extensions.AppendGaTracking("https://www.vendor.example/trial/", "TrialDialog", "TrialSignupLink"));
                ApplicationLog.Trace("PromptLink", "TrialSignupLink");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.lnkTrial_LinkClicked", null, true);
            }
        }

        private void btnStartTrial_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(WelraVex.Extensions.Extensions.AppendGaTracking("https://www.vendor.example/trial/", "TrialDialog", "TrialSignupButton"));
                ApplicationLog.Trace("PromptLink", "TrialSignupButton");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnStartTrial_Click", null, true);
            }
        }

        /// <summary>
        /// Opens the buy page with a button-specific tracking value. lnkPro_LinkClicked opens the
        /// same page with a link-specific value.
        /// </summary>
        private void btnPurchasePro_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(WelraVex.Extensions.Extensions.AppendGaTracking("https://www.vendor.example/buy/", "TrialDialog", "ProSignupButton"));
                ApplicationLog.Trace("PromptLink", "ProSignupButton");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnPurchasePro_Click", null, true);
            }
        }

        private void lnkPro_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start(WelraVex.Extensions.Extensions.AppendGaTracking("https://www.vendor.example/buy/", "TrialDialog", "ProSignupLink"));
                ApplicationLog.Trace("PromptLink", "ProSignupLink");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnPurchasePro_Click", null, true);
            }
        }

        /// <summary>
        /// Records that the prompt opened and moves focus to the button the constructor made
        /// visible for the current mode. In renewal mode the visible button is checked, because the
        /// subscription and perpetual variants show different buttons.
        /// </summary>
        private void TrialPromptForm_Shown(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Trace("PromptOpen");
                if (_mode == PromptMode.TrialExpiredPurchasePro)
                {
                    btnPurchasePro.Focus();
                }
                else if (_mode == PromptMode.UpgradeWindowExceeded)
                {
                    // Visible reports true only once the control and all its parents are shown.
                    // This is therefore the call where the guard in AdjustUpgradeLayout lets the
                    // layout actually run.
                    AdjustUpgradeLayout();
                    if (btnDownloadCompat.Visible)
                    {
                        btnDownloadCompat.Focus();
                    }
                    else if (btnPurchasePro.Visible)
                    {
                        btnPurchasePro.Focus();
                    }
                }
                else
                {
                    btnStartTrial.Focus();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm_Shown", null, false);
            }
        }

        /// <summary>
        /// Logs the close in every case: OK, Esc (btnOK is the CancelButton), the window's close
        /// box, or a Close from the import flow.
        /// </summary>
        private void TrialPromptForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ApplicationLog.Trace("PromptClose");
        }

        /// <summary>
        /// The extended-trial button opens the trial page with its own tracking value. The trace
        /// detail, ExtendedTrialButton, is spelled differently from the tracking value,
        /// ExtTrialButton.
        /// </summary>
        private void btnExt_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(WelraVex.Extensions.Extensions.AppendGaTracking("https://www.vendor.example/trial/", "TrialDialog", "ExtTrialButton"));
                ApplicationLog.Trace("PromptLink", "ExtendedTrialButton");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnExt_Click", null, true);
            }
        }

        /// <summary>
        /// Builds the download address from Common.UpdateDownloadUrl through RenewalPayloadBuilder
        /// rather than AppendGaTracking, tagged with the download-compatible action.
        /// </summary>
        private void btnDownloadCompat_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(RenewalPayloadBuilder.BuildDownloadUrl(
                    Common.UpdateDownloadUrl,
                    "trial-dialog",
                    "download-compatible",
                    null));
                ApplicationLog.Trace("PromptLink", "DownloadCompatButton");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.btnDownloadCompat_Click", null, true);
            }
        }

        private void lnkUp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The link target is dynamic: the subscription variant points
                // at the buy page; the perpetual variant points at the
                // update-download URL. Tracking shape follows the target.
                string baseUrl = lnkUp.Text;
                // The subscription variant's buy address gets GA tracking. An address that
                // IsDownloadOrUpdateUrl accepts, as in the perpetual variant, goes through
                // BuildDownloadUrl with the upgrade-link action.
                string url = RenewalPayloadBuilder.IsDownloadOrUpdateUrl(baseUrl)
                    ? RenewalPayloadBuilder.BuildDownloadUrl(baseUrl, "trial-dialog", "upgrade-link", null)
                    : Extensions.Extensions.AppendGaTracking(baseUrl, "TrialDialog", "UpgradeLink");
                Process.Start(url);
                ApplicationLog.Trace("PromptLink", "UpgradeLink");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.lnkUp_LinkClicked", null, true);
            }
        }

        /// <summary>
        /// Opens a mailto address with the default mail handler; no tracking is added.
        /// </summary>
        private void lnkSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("mailto:support@vendor.example");
                ApplicationLog.Trace("PromptLink", "SupportEmailLink");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "TrialPromptForm.lnkSupport_LinkClicked", null, true);
            }
        }

        // Absolute layout for the upgrade-window-exceeded panel: the body
        // wraps within the panel (10px padding each side), then the
        // "Visit [link] [tail]" row, then the support row; the form grows
        // if the content is taller than the panel.
        private void AdjustUpgradeLayout()
        {
            try
            {
                // Returns early unless the panel and its parents are shown, so layout happens only
                // in renewal mode and only after the form is visible.
                if (!pnlUpgrade.Visible) return;

                // A maximum width with zero height lets the auto-sized body wrap to the panel's
                // inner width and grow downward. With the panel at 463 wide, the limit is 443.
                lblUpBody.MaximumSize = new System.Drawing.Size(pnlUpgrade.ClientSize.Width - 20, 0);
                lblUpBody.AutoSize = true;

                // ---- Stage 1: title + body ----
                int y = lblUpBody.Top + lblUpBody.Height + 8;

                // Inner width between the 10 pixel margins. It is the wrap limit for the tail row
                // and the budget the support row shares with its link.
                int innerW = pnlUpgrade.ClientSize.Width - 20;

                // ---- Stage 2: link row ----
                lblUpVisit.AutoSize = true;
                lblUpVisit.Left = 10;
                lblUpVisit.Top = y;
                // The link starts where the auto-sized "Visit " label ends, so the three parts
                // read as one sentence.
                int lnkX = lblUpVisit.Left + lblUpVisit.Width;
                lnkUp.Location = new System.Drawing.Point(lnkX, y);
                // Sizes the link to its single-line preferred size so its Right edge is known
                // before the tail is placed.
                lnkUp.Size = lnkUp.GetPreferredSize(System.Drawing.Size.Empty);

                // The tail label is created only once and reused on later calls, so running the
                // layout a second time does not add another label.
                if (_lblUpVisitTail == null)
                {
                    _lblUpVisitTail = new Label { AutoSize = true };
                    pnlUpgrade.Controls.Add(_lblUpVisitTail);
                }
                _lblUpVisitTail.Text = _upVisitTail;
                _lblUpVisitTail.Left = lnkUp.Right;
                _lblUpVisitTail.Top = y;
                // If the tail would pass the right margin at x 453 (10 + 443), it moves to its own
                // line at the left margin, 2 pixels below the link. Otherwise the row's bottom is
                // the lowest of its three parts.
                if (_lblUpVisitTail.Right > 10 + innerW)
                {
                    // Link too long to share a row - wrap tail +2px below the link.
                    _lblUpVisitTail.Left = 10;
                    _lblUpVisitTail.Top = lnkUp.Bottom + 2;
                    y = _lblUpVisitTail.Bottom + 6;
                }
                else
                {
                    int lnkBottom2 = System.Math.Max(lblUpVisit.Bottom,
                        System.Math.Max(lnkUp.Bottom, _lblUpVisitTail.Bottom));
                    y = lnkBottom2 + 6;
                }

                // support row (same in both modes)
                System.Drawing.Size lnkPref = lnkSupport.GetPreferredSize(System.Drawing.Size.Empty);
                lblSupport.AutoSize = true;
                lblSupport.Left = 10;
                lblSupport.Top = y;
                // Caps the support text so that it and the mail link fit in one inner width. With
                // a link preferred width of 118 the text wraps at 443 - 118 - 6 = 319 pixels.
                lblSupport.MaximumSize = new System.Drawing.Size(innerW - lnkPref.Width - 6, 0);
                int supY = lblSupport.Top;
                // Reads the label's width after the cap, so the mail link starts right after the
                // wrapped text on its first line.
                int supX = lblSupport.Left + lblSupport.Width;
                lnkSupport.Left = supX;
                lnkSupport.Top = supY;

                // Content height = support row bottom + 10px padding.
                int bodyH = System.Math.Max(lblSupport.Bottom, lnkSupport.Bottom) + 10;

                // Grows the form only by the overflow. For example, content ending at 130 in a
                // 94-high panel2 adds 36 pixels. The form never shrinks here.
                int panelH = panel2.ClientSize.Height;
                if (bodyH > panelH)
                {
                    this.Height += bodyH - panelH;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "AdjustUpgradeLayout", null, false);
            }
        }

        /// <summary>
        /// Disposes the designer component container when it exists, then lets the base Form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The three content panels all fill panel2, with only the trial panel
        /// visible at first. The three action buttons share the spot at (10, 9) in the bottom
        /// panel, so visibility decides which one shows. btnOK returns DialogResult.OK and is the
        /// CancelButton, so Esc closes the form. The Load, Shown and FormClosing handlers are
        /// attached here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialPromptForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnLicense = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnDownloadCompat = new System.Windows.Forms.Button();
            this.btnPurchasePro = new System.Windows.Forms.Button();
            this.btnStartTrial = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pnlPro_TrialExpired = new System.Windows.Forms.Panel();
            this.grpExt = new System.Windows.Forms.GroupBox();
            this.btnExt = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lnkPro = new System.Windows.Forms.LinkLabel();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.pnlUpgrade = new System.Windows.Forms.Panel();
            this.lblUpTitle = new System.Windows.Forms.Label();
            this.lblUpBody = new System.Windows.Forms.Label();
            this.lblUpVisit = new System.Windows.Forms.Label();
            this.lnkUp = new System.Windows.Forms.LinkLabel();
            this.lblSupport = new System.Windows.Forms.Label();
            this.lnkSupport = new System.Windows.Forms.LinkLabel();
            this.pnlTrialText = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.lblMessage = new System.Windows.Forms.Label();
            this.lnkTrial = new System.Windows.Forms.LinkLabel();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlPro_TrialExpired.SuspendLayout();
            this.grpExt.SuspendLayout();
            this.pnlUpgrade.SuspendLayout();
            this.pnlTrialText.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(379, 9);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 33;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnLicense
            // 
            this.btnLicense.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnLicense.Location = new System.Drawing.Point(246, 9);
            this.btnLicense.Name = "btnLicense";
            this.btnLicense.Size = new System.Drawing.Size(127, 23);
            this.btnLicense.TabIndex = 39;
            this.btnLicense.Text = "&Import License Key...";
            this.btnLicense.UseVisualStyleBackColor = true;
            this.btnLicense.Click += new System.EventHandler(this.btnLicense_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnDownloadCompat);
            this.panel1.Controls.Add(this.btnPurchasePro);
            this.panel1.Controls.Add(this.btnStartTrial);
            this.panel1.Controls.Add(this.btnOK);
            this.panel1.Controls.Add(this.btnLicense);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 94);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 44);
            this.panel1.TabIndex = 50;
            // 
            // btnDownloadCompat
            // 
            this.btnDownloadCompat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDownloadCompat.Location = new System.Drawing.Point(10, 9);
            this.btnDownloadCompat.Margin = new System.Windows.Forms.Padding(2);
            this.btnDownloadCompat.Name = "btnDownloadCompat";
            this.btnDownloadCompat.Size = new System.Drawing.Size(180, 23);
            this.btnDownloadCompat.TabIndex = 42;
            this.btnDownloadCompat.Text = "&Download Compatible Version";
            this.btnDownloadCompat.UseVisualStyleBackColor = true;
            this.btnDownloadCompat.Visible = false;
            this.btnDownloadCompat.Click += new System.EventHandler(this.btnDownloadCompat_Click);
            // 
            // btnPurchasePro
            // 
            this.btnPurchasePro.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPurchasePro.Location = new System.Drawing.Point(10, 9);
            this.btnPurchasePro.Margin = new System.Windows.Forms.Padding(2);
            this.btnPurchasePro.Name = "btnPurchasePro";
            this.btnPurchasePro.Size = new System.Drawing.Size(127, 23);
            this.btnPurchasePro.TabIndex = 41;
            this.btnPurchasePro.Text = "&Purchase";
            this.btnPurchasePro.UseVisualStyleBackColor = true;
            this.btnPurchasePro.Visible = false;
            this.btnPurchasePro.Click += new System.EventHandler(this.btnPurchasePro_Click);
            // 
            // btnStartTrial
            // 
            this.btnStartTrial.Location = new System.Drawing.Point(10, 9);
            this.btnStartTrial.Margin = new System.Windows.Forms.Padding(2);
            this.btnStartTrial.Name = "btnStartTrial";
            this.btnStartTrial.Size = new System.Drawing.Size(127, 23);
            this.btnStartTrial.TabIndex = 40;
            this.btnStartTrial.Text = "&Start Free Trial";
            this.btnStartTrial.UseVisualStyleBackColor = true;
            this.btnStartTrial.Click += new System.EventHandler(this.btnStartTrial_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.pnlPro_TrialExpired);
            this.panel2.Controls.Add(this.pnlUpgrade);
            this.panel2.Controls.Add(this.pnlTrialText);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Margin = new System.Windows.Forms.Padding(2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(463, 94);
            this.panel2.TabIndex = 51;
            // 
            // pnlPro_TrialExpired
            // 
            this.pnlPro_TrialExpired.Controls.Add(this.grpExt);
            this.pnlPro_TrialExpired.Controls.Add(this.label3);
            this.pnlPro_TrialExpired.Controls.Add(this.lnkPro);
            this.pnlPro_TrialExpired.Controls.Add(this.label4);
            this.pnlPro_TrialExpired.Controls.Add(this.label5);
            this.pnlPro_TrialExpired.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPro_TrialExpired.Location = new System.Drawing.Point(0, 0);
            this.pnlPro_TrialExpired.Margin = new System.Windows.Forms.Padding(2);
            this.pnlPro_TrialExpired.Name = "pnlPro_TrialExpired";
            this.pnlPro_TrialExpired.Size = new System.Drawing.Size(463, 94);
            this.pnlPro_TrialExpired.TabIndex = 53;
            this.pnlPro_TrialExpired.Visible = false;
            // 
            // grpExt
            // 
            this.grpExt.Controls.Add(this.btnExt);
            this.grpExt.Controls.Add(this.label6);
            this.grpExt.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.grpExt.Location = new System.Drawing.Point(80, 98);
            this.grpExt.Name = "grpExt";
            this.grpExt.Size = new System.Drawing.Size(292, 68);
            this.grpExt.TabIndex = 56;
            this.grpExt.TabStop = false;
            this.grpExt.Text = "Need more time?";
            this.grpExt.Visible = false;
            // 
            // btnExt
            // 
            this.btnExt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnExt.Location = new System.Drawing.Point(83, 31);
            this.btnExt.Margin = new System.Windows.Forms.Padding(2);
            this.btnExt.Name = "btnExt";
            this.btnExt.Size = new System.Drawing.Size(134, 23);
            this.btnExt.TabIndex = 56;
            this.btnExt.Text = "&Start Extended Trial";
            this.btnExt.UseVisualStyleBackColor = true;
            this.btnExt.Click += new System.EventHandler(this.btnExt_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(79, 16);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(144, 13);
            this.label6.TabIndex = 55;
            this.label6.Text = "Click for a free extended trial:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(10, 33);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(440, 27);
            this.label3.TabIndex = 49;
            this.label3.Text = "This free license of WelraVex is limited to SQL Server Express edition basic operations.\r\nTo continue with the current operation, please purchase a license.";
            // 
            // lnkPro
            // 
            this.lnkPro.AutoSize = true;
            this.lnkPro.Location = new System.Drawing.Point(33, 71);
            this.lnkPro.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lnkPro.Name = "lnkPro";
            this.lnkPro.Size = new System.Drawing.Size(167, 13);
            this.lnkPro.TabIndex = 50;
            this.lnkPro.TabStop = true;
            this.lnkPro.Text = "https://www.vendor.example/buy/";
            this.lnkPro.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkPro_LinkClicked);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 71);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(380, 13);
            this.label4.TabIndex = 49;
            this.label4.Text = "Visit https://www.vendor.example/buy/   or click \"Purchase\" below to continue.";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(444, 13);
            this.label5.TabIndex = 41;
            this.label5.Text = "Thank you for trying WelraVex! Your trial license has expired and reverted to a free license.";
            // 
            // pnlUpgrade
            // 
            this.pnlUpgrade.Controls.Add(this.lnkSupport);
            this.pnlUpgrade.Controls.Add(this.lblSupport);
            this.pnlUpgrade.Controls.Add(this.lnkUp);
            this.pnlUpgrade.Controls.Add(this.lblUpVisit);
            this.pnlUpgrade.Controls.Add(this.lblUpBody);
            this.pnlUpgrade.Controls.Add(this.lblUpTitle);
            this.pnlUpgrade.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlUpgrade.Location = new System.Drawing.Point(0, 0);
            this.pnlUpgrade.Margin = new System.Windows.Forms.Padding(2);
            this.pnlUpgrade.Name = "pnlUpgrade";
            this.pnlUpgrade.Size = new System.Drawing.Size(463, 94);
            this.pnlUpgrade.TabIndex = 54;
            this.pnlUpgrade.Visible = false;
            // 
            // lblUpTitle
            // 
            this.lblUpTitle.AutoSize = true;
            this.lblUpTitle.Location = new System.Drawing.Point(10, 9);
            this.lblUpTitle.Name = "lblUpTitle";
            this.lblUpTitle.Size = new System.Drawing.Size(83, 13);
            this.lblUpTitle.TabIndex = 0;
            this.lblUpTitle.Text = "Upgrade Needed";
            // 
            // lblUpBody
            // 
            this.lblUpBody.Location = new System.Drawing.Point(10, 28);
            this.lblUpBody.Name = "lblUpBody";
            this.lblUpBody.Size = new System.Drawing.Size(440, 30);
            this.lblUpBody.TabIndex = 1;
            this.lblUpBody.Text = "Body";
            // 
            // lblUpVisit
            // 
            this.lblUpVisit.AutoSize = true;
            this.lblUpVisit.Location = new System.Drawing.Point(10, 67);
            this.lblUpVisit.Name = "lblUpVisit";
            this.lblUpVisit.Size = new System.Drawing.Size(26, 13);
            this.lblUpVisit.TabIndex = 2;
            this.lblUpVisit.Text = "Visit";
            // 
            // lnkUp
            // 
            this.lnkUp.AutoSize = true;
            this.lnkUp.Location = new System.Drawing.Point(33, 67);
            this.lnkUp.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lnkUp.Name = "lnkUp";
            this.lnkUp.Size = new System.Drawing.Size(59, 13);
            this.lnkUp.TabIndex = 3;
            this.lnkUp.TabStop = true;
            this.lnkUp.Text = "https://...";
            this.lnkUp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkUp_LinkClicked);
            // 
            // lblSupport
            // 
            this.lblSupport.AutoSize = true;
            this.lblSupport.Location = new System.Drawing.Point(10, 84);
            this.lblSupport.Name = "lblSupport";
            this.lblSupport.Size = new System.Drawing.Size(168, 13);
            this.lblSupport.TabIndex = 4;
            this.lblSupport.Text = "If you believe you've received this in error, contact";
            // 
            // lnkSupport
            // 
            this.lnkSupport.AutoSize = true;
            this.lnkSupport.Location = new System.Drawing.Point(179, 84);
            this.lnkSupport.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lnkSupport.Name = "lnkSupport";
            this.lnkSupport.Size = new System.Drawing.Size(118, 13);
            this.lnkSupport.TabIndex = 5;
            this.lnkSupport.TabStop = true;
            this.lnkSupport.Text = "support@vendor.example";
            this.lnkSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSupport_LinkClicked);
            // 
            // pnlTrialText
            // 
            this.pnlTrialText.Controls.Add(this.label1);
            this.pnlTrialText.Controls.Add(this.lblMessage);
            this.pnlTrialText.Controls.Add(this.lnkTrial);
            this.pnlTrialText.Controls.Add(this.label2);
            this.pnlTrialText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTrialText.Location = new System.Drawing.Point(0, 0);
            this.pnlTrialText.Margin = new System.Windows.Forms.Padding(2);
            this.pnlTrialText.Name = "pnlTrialText";
            this.pnlTrialText.Size = new System.Drawing.Size(463, 94);
            this.pnlTrialText.TabIndex = 51;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(206, 13);
            this.label1.TabIndex = 53;
            this.label1.Text = "Thank you for your interest in WelraVex!";
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(10, 33);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(440, 27);
            this.lblMessage.TabIndex = 49;
            this.lblMessage.Text = "This free license of WelraVex is limited to SQL Server Express edition basic operations.\r\nTo continue with the current operation, please sign up for a free trial of WelraVex.";
            // 
            // lnkTrial
            // 
            this.lnkTrial.AutoSize = true;
            this.lnkTrial.Location = new System.Drawing.Point(33, 71);
            this.lnkTrial.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lnkTrial.Name = "lnkTrial";
            this.lnkTrial.Size = new System.Drawing.Size(166, 13);
            this.lnkTrial.TabIndex = 50;
            this.lnkTrial.TabStop = true;
            this.lnkTrial.Text = "https://www.vendor.example/trial/";
            this.lnkTrial.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkTrial_LinkClicked);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 71);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(388, 13);
            this.label2.TabIndex = 49;
            this.label2.Text = "Visit https://www.vendor.example/trial/   or click \"Start Free Trial\" below to begin.";
            // 
            // TrialPromptForm
            // 
            this.AcceptButton = this.btnStartTrial;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(463, 138);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TrialPromptForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WelraVex License Required";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TrialPromptForm_FormClosing);
            this.Load += new System.EventHandler(this.TrialPromptForm_Load);
            this.Shown += new System.EventHandler(this.TrialPromptForm_Shown);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.pnlPro_TrialExpired.ResumeLayout(false);
            this.pnlPro_TrialExpired.PerformLayout();
            this.grpExt.ResumeLayout(false);
            this.grpExt.PerformLayout();
            this.pnlUpgrade.ResumeLayout(false);
            this.pnlUpgrade.PerformLayout();
            this.pnlTrialText.ResumeLayout(false);
            this.pnlTrialText.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
