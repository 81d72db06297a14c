/*
 * A fixed-size box showing a caller-set message label and an OK button, which is the accept button
 * and returns DialogResult.OK.
 */
using System.Windows.Forms;
using Torlalor.UpdateManager.Localization;

namespace Torlalor.UpdateManager
{
    /// <summary>
    /// Dialog that asks the user to close a file that another program holds open.
    /// </summary>
    public class FileInUseDialog : LocationSavingForm
    {
        /// <summary>
        /// The message shown to the user.
        /// </summary>
        internal Label lblFileInUse;

        private Button btnOk;

        /// <summary>
        /// Create new instance.
        /// </summary>
        public FileInUseDialog()
        {
            // The controls must exist before the localized title and button text are assigned
            // below.
            InitializeComponent();
            Text = Strings.UpdateManagerTitle;
            btnOk.Text = Strings.OK;
        }

        private void InitializeComponent()
        {
            this.lblFileInUse = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblFileInUse
            // 
            this.lblFileInUse.Location = new System.Drawing.Point(12, 12);
            this.lblFileInUse.Name = "lblFileInUse";
            this.lblFileInUse.Size = new System.Drawing.Size(360, 60);
            this.lblFileInUse.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(148, 80);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(88, 26);
            this.btnOk.TabIndex = 1;
            // 
            // FileInUseDialog
            // 
            this.AcceptButton = this.btnOk;
            this.ClientSize = new System.Drawing.Size(384, 118);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblFileInUse);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FileInUseDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);
        }
    }
}
