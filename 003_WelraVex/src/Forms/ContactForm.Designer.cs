using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    partial class ContactForm
    {
        private IContainer components;
        private PlaceholderTextBox txtMessage;
        private Button btnSend;
        private Label lblPrompt;
        private PlaceholderTextBox txtEmail;
        private CheckBox chkEmail;
        private ErrorProvider errorProvider1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ContactForm));
            this.btnSend = new Button();
            this.lblPrompt = new Label();
            this.chkEmail = new CheckBox();
            this.errorProvider1 = new ErrorProvider(this.components);
            this.txtEmail = new PlaceholderTextBox();
            this.txtMessage = new PlaceholderTextBox();
            ((ISupportInitialize)this.errorProvider1).BeginInit();
            this.SuspendLayout();
            // 
            // btnSend
            // 
            this.btnSend.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSend.Location = new Point(228, 232);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new Size(75, 24);
            this.btnSend.TabIndex = 3;
            this.btnSend.Text = "&Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // lblPrompt
            // 
            this.lblPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblPrompt.Location = new Point(9, 9);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new Size(294, 16);
            this.lblPrompt.TabIndex = 4;
            this.lblPrompt.Text = "What's on your mind?";
            // 
            // chkEmail
            // 
            this.chkEmail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.chkEmail.AutoSize = true;
            this.chkEmail.Checked = true;
            this.chkEmail.CheckState = CheckState.Checked;
            this.chkEmail.Location = new Point(12, 178);
            this.chkEmail.Name = "chkEmail";
            this.chkEmail.Size = new Size(129, 17);
            this.chkEmail.TabIndex = 1;
            this.chkEmail.Text = "Contact me about this";
            this.chkEmail.UseVisualStyleBackColor = true;
            // 
            // errorProvider1
            // 
            this.errorProvider1.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            this.errorProvider1.ContainerControl = this;
            // 
            // txtEmail
            // 
            this.txtEmail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtEmail.Location = new Point(12, 201);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Placeholder = "user@example.com";
            this.txtEmail.PlaceholderColor = SystemColors.GrayText;
            this.txtEmail.ShowPlaceholderWhileFocused = false;
            this.txtEmail.Size = new Size(291, 20);
            this.txtEmail.TabIndex = 2;
            // 
            // txtMessage
            // 
            this.txtMessage.AcceptsReturn = true;
            this.txtMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtMessage.Location = new Point(12, 28);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Placeholder = "Type something here";
            this.txtMessage.PlaceholderColor = SystemColors.GrayText;
            this.txtMessage.ShowPlaceholderWhileFocused = false;
            this.txtMessage.Size = new Size(291, 138);
            this.txtMessage.TabIndex = 0;
            // 
            // ContactForm
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoValidate = AutoValidate.EnableAllowFocusChange;
            this.ClientSize = new Size(315, 268);
            this.Controls.Add(this.chkEmail);
            this.Controls.Add(this.txtEmail);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.btnSend);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ContactForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Contact";
            this.FormClosing += new FormClosingEventHandler(this.ContactForm_FormClosing);
            ((ISupportInitialize)this.errorProvider1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
