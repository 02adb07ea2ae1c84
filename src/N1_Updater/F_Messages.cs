/*
 * Modal message box with a fixed text for each eeMessage and a matching set of buttons. ShowForm
 * fills the label, hides the buttons that message does not use, and returns the DialogResult of
 * the button pressed.
 */
using System.Windows.Forms;

namespace N1_Updater
{
    public class F_Messages : Form
    {
        public enum eeMessage
        { OfficeBusy
        , PermissionProblem
        }

        public F_Messages()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the message modally and returns the button pressed.
        /// </summary>
        public DialogResult ShowForm(eeMessage eMessage)
        {
            // Buttons hidden here are never made visible again, so each instance suits one kind of
            // message.
            switch (eMessage)
            {
                // Leaves only Retry and Cancel, so the result is Retry or Cancel.
                case eeMessage.OfficeBusy:
                    lblMessage.Text = "A file that must be replaced is in use." + System.Environment.NewLine + System.Environment.NewLine +
                                      "Please close MS Word and MS Excel, then click Retry. Click Cancel to skip this file.";
                    btnOK.Visible = false;
                    break;
                case eeMessage.PermissionProblem:
                    lblMessage.Text = "N1 Updater cannot write to its program folder." + System.Environment.NewLine + System.Environment.NewLine +
                                      "It needs permission to write there before it can update your files.";
                    // Only OK remains; it sits at Cancel's position, so hiding Cancel leaves it as
                    // the lone button there.
                    btnRetry.Visible = false;
                    btnCancel.Visible = false;
                    break;
            }
            return ShowDialog();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.btnRetry = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(12, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(360, 80);
            // 
            // btnRetry
            // 
            this.btnRetry.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btnRetry.Location = new System.Drawing.Point(216, 100);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new System.Drawing.Size(75, 23);
            this.btnRetry.TabIndex = 0;
            this.btnRetry.Text = "Retry";
            this.btnRetry.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(297, 100);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // F_Messages
            // 
            this.ClientSize = new System.Drawing.Size(384, 135);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnRetry);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "F_Messages";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "N1 Updater";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Button btnRetry;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;

        #endregion
    }
}
