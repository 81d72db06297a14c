/*
 * Shows a modal error window with an error number, a message and an optional collapsible details
 * text, and paints an icon at a fixed spot. Every static Show overload ends in the five-argument
 * one, which builds the form, centers it, runs it modally and disposes it. The constructor fills
 * the localized captions and texts, then AdjustSize fits the message box and moves the controls
 * below it. On Load, ToggleDetails runs once; because expanded starts true, this collapses the
 * details panel and shrinks the form before it first appears.
 */
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.Utilities;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Torlalor.UpdateManager.Errors
{
    public sealed class ErrorDialog : Form
    {
        /// <summary>
        /// Assumed characters per displayed row, used only to estimate how many rows a long line
        /// wraps into.
        /// </summary>
        private const int ErrorMessageTextWidth = 69;
        /// <summary>
        /// Row count above which the message box stops growing and gets a vertical scrollbar
        /// instead.
        /// </summary>
        private const int MaxLinesInMessage = 10;
        /// <summary>
        /// Extra pixels added to the computed message height.
        /// </summary>
        private const int MarginAroundText = 5;

        /// <summary>
        /// Starts true in the constructor so that the single ToggleDetails call on Load flips it to
        /// false and collapses the panel.
        /// </summary>
        private bool expanded;
        /// <summary>
        /// Drawn in OnPaint over the IconPanel rectangle; a null icon simply draws nothing.
        /// </summary>
        private Icon icon;
        private System.ComponentModel.IContainer components;
        private TextBox ErrorDetailsText;
        private TextBox ErrorMessageText;
        private Panel panel1;
        private Button OkButton;
        private LinkLabel DetailsLink;
        private Label ErrorDetailsLabel;
        /// <summary>
        /// Docked to the bottom, so changing the form height shows or hides it below the link.
        /// </summary>
        private GroupBox EmbeddedDetailsPanel;
        private Label ErrorNumberLabel;
        private Label ErrorNumberText;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem copyMenuItem;
        private Panel IconPanel;

        /// <summary>
        /// Empty details hide the details link, so this form offers no expandable section.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ErrorDialog(int errorNumber, string message, Icon icon) : this(errorNumber, message, "", icon)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ErrorDialog(int errorNumber, string message, string details, Icon icon)
        {
            this.expanded = true;
            this.InitializeComponent();
            this.icon = icon;
            // Set before any Strings property is read so that all captions come from the current
            // locale.
            Strings.Culture = LocaleManager.CurrentCulture;
            Text = Strings.UpdateManagerTitle;
            this.ErrorNumberLabel.Text = Strings.ErrorNumberText;
            this.ErrorDetailsLabel.Text = Strings.ErrorDetailsText;
            this.OkButton.Text = Strings.OK;
            // Assigning the message may already run AdjustSize through TextChanged; the later
            // explicit call then sees no height change and only repositions controls.
            this.ErrorMessageText.Text = message;
            // Null or whitespace-only details hide the link, so the details panel can never be
            // opened.
            if (details == null || details.Trim().Length == 0)
                this.DetailsLink.Visible = false;
            else
                this.ErrorDetailsText.Text = details;
            // Invariant culture keeps the number free of locale-specific formatting.
            this.ErrorNumberText.Text = errorNumber.ToString(CultureInfo.InvariantCulture);
            this.AdjustSize();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message)
        {
            return ErrorDialog.Show(owner, errorNumber, message, "", SystemIcons.Error);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message, Icon icon)
        {
            return ErrorDialog.Show(owner, errorNumber, message, "", icon);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message, Exception ex)
        {
            // The exception's ToString, including type, message and stack trace, becomes the
            // details; a null exception yields empty details and no link.
            return ErrorDialog.Show(owner, errorNumber, message, ex != null ? ex.ToString() : "", SystemIcons.Error);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message, Exception ex, Icon icon)
        {
            return ErrorDialog.Show(owner, errorNumber, message, ex != null ? ex.ToString() : "", icon);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message, string details)
        {
            return ErrorDialog.Show(owner, errorNumber, message, details, SystemIcons.Error);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DialogResult Show(IWin32Window owner, int errorNumber, string message, string details, Icon icon)
        {
            // The using block disposes the form after ShowDialog returns, and the result is
            // returned from inside it.
            using (ErrorDialog errorDialog = new ErrorDialog(errorNumber, message, details, icon))
            {
                // With no owner there is no parent to center on, so the dialog is centered on the
                // screen.
                if (owner == null)
                {
                    errorDialog.StartPosition = FormStartPosition.CenterScreen;
                    return errorDialog.ShowDialog();
                }
                else
                {
                    errorDialog.StartPosition = FormStartPosition.CenterParent;
                    return errorDialog.ShowDialog(owner);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AdjustSize()
        {
            int lastMessageHeight = this.ErrorMessageText.Height;
            // Rows are estimated as line count plus one, plus one extra row per full 69 characters
            // of each line; for lines of 150 and 10 characters this gives 2 + 1 + 2 + 0 = 5 rows.
            int lineCount = this.ErrorMessageText.Lines.Length + 1;
            foreach (string line in this.ErrorMessageText.Lines)
                lineCount += (line.Length / ErrorMessageTextWidth);
            if (lineCount > MaxLinesInMessage)
            {
                // For example, 12 estimated rows are capped at 10 rows of font height plus the
                // margin, with scrolling.
                this.ErrorMessageText.Height = MarginAroundText + MaxLinesInMessage * this.ErrorMessageText.Font.Height;
                this.ErrorMessageText.ScrollBars = ScrollBars.Vertical;
            }
            else
            {
                this.ErrorMessageText.Height = MarginAroundText + lineCount * this.ErrorMessageText.Font.Height;
                this.ErrorMessageText.ScrollBars = ScrollBars.None;
            }
            // The form grows or shrinks by exactly the message box's change, which keeps the
            // spacing of the other controls.
            int heightOffset = this.ErrorMessageText.Height - lastMessageHeight;
            Height += heightOffset;
            // The link sits 35 pixels under the message, and the OK button's top is placed one
            // link height above the link's top.
            this.DetailsLink.Top = this.ErrorMessageText.Bottom + 35;
            this.OkButton.Top = this.DetailsLink.Top - this.DetailsLink.Height;
            // The label auto-sizes to its localized text, so the number is moved to 6 pixels past
            // the label's right edge.
            this.ErrorNumberText.Location = new Point(this.ErrorNumberLabel.Bounds.Right + 6, this.ErrorNumberText.Location.Y);
            // Centered on the form's outer width (Bounds), not its client width.
            this.OkButton.Location = new Point(this.Bounds.Width / 2 - this.OkButton.Bounds.Width / 2, this.OkButton.Location.Y);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnLoad(object sender, EventArgs e)
        {
            this.ToggleDetails();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnMessageTextChanged(object sender, EventArgs e)
        {
            this.AdjustSize();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ToggleDetails()
        {
            // With the designer size of 199 this is 204 pixels, removed on collapse and added back
            // on expand.
            int moveHeight = this.EmbeddedDetailsPanel.Height + 5;
            this.Height = this.Height + (this.expanded ? -moveHeight : moveHeight);
            this.expanded = !this.expanded;
            this.EmbeddedDetailsPanel.Visible = this.expanded;
            if (this.expanded)  
                this.DetailsLink.Text = Strings.LessDetailsText;
            else
                this.DetailsLink.Text = Strings.MoreDetailsText;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnDetailsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Only a left-button activation toggles the panel.
            if (e.Button == MouseButtons.Left)
                this.ToggleDetails();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnOkButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCopyButtonClick(object sender, EventArgs e)
        {
            string text = this.ErrorDetailsText.Text;
            // Clipboard.SetText rejects empty text, so the copy does nothing when there are no
            // details.
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // IconPanel is never visible; it only supplies the 32x32 rectangle where the icon is
            // painted after the base paint.
            if (icon != null)
                e.Graphics.DrawIcon(icon, new Rectangle(this.IconPanel.Location, this.IconPanel.Size));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // components owns the context menu created in InitializeComponent.
            if (disposing && this.components != null)  
                this.components.Dispose();
            base.Dispose(disposing);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorDialog));
            this.ErrorDetailsText = new System.Windows.Forms.TextBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ErrorMessageText = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.OkButton = new System.Windows.Forms.Button();
            this.DetailsLink = new System.Windows.Forms.LinkLabel();
            this.ErrorDetailsLabel = new System.Windows.Forms.Label();
            this.EmbeddedDetailsPanel = new System.Windows.Forms.GroupBox();
            this.ErrorNumberLabel = new System.Windows.Forms.Label();
            this.ErrorNumberText = new System.Windows.Forms.Label();
            this.IconPanel = new System.Windows.Forms.Panel();
            this.contextMenuStrip1.SuspendLayout();
            this.EmbeddedDetailsPanel.SuspendLayout();
            this.SuspendLayout();

            //
            // ErrorDetailsText
            //
            this.ErrorDetailsText.BackColor = System.Drawing.SystemColors.Control;
            this.ErrorDetailsText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ErrorDetailsText.ContextMenuStrip = this.contextMenuStrip1;
            this.ErrorDetailsText.Location = new System.Drawing.Point(9, 32);
            this.ErrorDetailsText.Multiline = true;
            this.ErrorDetailsText.Name = "ErrorDetailsText";
            this.ErrorDetailsText.ReadOnly = true;
            this.ErrorDetailsText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ErrorDetailsText.Size = new System.Drawing.Size(528, 153);
            this.ErrorDetailsText.TabIndex = 13;
            //
            // contextMenuStrip1
            //
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.ShowImageMargin = false;
            this.contextMenuStrip1.Size = new System.Drawing.Size(95, 26);
            //
            // copyMenuItem
            //
            this.copyMenuItem.Name = "copyMenuItem";
            this.copyMenuItem.Size = new System.Drawing.Size(94, 22);
            this.copyMenuItem.Text = "Copy";
            this.copyMenuItem.Click += new System.EventHandler(this.OnCopyButtonClick);
            //
            // ErrorMessageText
            //
            this.ErrorMessageText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ErrorMessageText.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ErrorMessageText.HideSelection = false;
            this.ErrorMessageText.Location = new System.Drawing.Point(64, 36);
            this.ErrorMessageText.Multiline = true;
            this.ErrorMessageText.Name = "ErrorMessageText";
            this.ErrorMessageText.ReadOnly = true;
            this.ErrorMessageText.Size = new System.Drawing.Size(472, 38);
            this.ErrorMessageText.TabIndex = 9;
            this.ErrorMessageText.TabStop = false;
            this.ErrorMessageText.Text = "This is a very long string. It is used to determine the size of the dialog.";
            this.ErrorMessageText.TextChanged += new System.EventHandler(this.OnMessageTextChanged);
            //
            // panel1
            //
            this.panel1.Location = new System.Drawing.Point(176, 136);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(200, 48);
            this.panel1.TabIndex = 14;
            //
            // OkButton
            //
            this.OkButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.OkButton.AutoSize = true;
            this.OkButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.OkButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OkButton.Location = new System.Drawing.Point(225, 96);
            this.OkButton.MinimumSize = new System.Drawing.Size(88, 26);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(88, 26);
            this.OkButton.TabIndex = 11;
            this.OkButton.Text = "OK";
            this.OkButton.Click += new System.EventHandler(this.OnOkButtonClick);
            //
            // DetailsLink
            //
            this.DetailsLink.AutoSize = true;
            this.DetailsLink.Location = new System.Drawing.Point(-2, 102);
            this.DetailsLink.Name = "DetailsLink";
            this.DetailsLink.Size = new System.Drawing.Size(87, 13);
            this.DetailsLink.TabIndex = 16;
            this.DetailsLink.TabStop = true;
            this.DetailsLink.Text = "More details >>";
            this.DetailsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnDetailsLinkClicked);
            //
            // ErrorDetailsLabel
            //
            this.ErrorDetailsLabel.AutoSize = true;
            this.ErrorDetailsLabel.Location = new System.Drawing.Point(6, 16);
            this.ErrorDetailsLabel.Name = "ErrorDetailsLabel";
            this.ErrorDetailsLabel.Size = new System.Drawing.Size(64, 13);
            this.ErrorDetailsLabel.TabIndex = 17;
            this.ErrorDetailsLabel.Text = "Error Details";
            //
            // EmbeddedDetailsPanel
            //
            this.EmbeddedDetailsPanel.Controls.Add(this.ErrorDetailsText);
            this.EmbeddedDetailsPanel.Controls.Add(this.ErrorDetailsLabel);
            this.EmbeddedDetailsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.EmbeddedDetailsPanel.Location = new System.Drawing.Point(0, 128);
            this.EmbeddedDetailsPanel.Name = "EmbeddedDetailsPanel";
            this.EmbeddedDetailsPanel.Size = new System.Drawing.Size(546, 199);
            this.EmbeddedDetailsPanel.TabIndex = 19;
            this.EmbeddedDetailsPanel.TabStop = false;
            this.EmbeddedDetailsPanel.Visible = false;
            //
            // ErrorNumberLabel
            //
            this.ErrorNumberLabel.AutoSize = true;
            this.ErrorNumberLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ErrorNumberLabel.Location = new System.Drawing.Point(61, 16);
            this.ErrorNumberLabel.Name = "ErrorNumberLabel";
            this.ErrorNumberLabel.Size = new System.Drawing.Size(98, 17);
            this.ErrorNumberLabel.TabIndex = 20;
            this.ErrorNumberLabel.Text = "Error Number:";
            //
            // ErrorNumberText
            //
            this.ErrorNumberText.AutoSize = true;
            this.ErrorNumberText.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ErrorNumberText.Location = new System.Drawing.Point(165, 16);
            this.ErrorNumberText.Name = "ErrorNumberText";
            this.ErrorNumberText.Size = new System.Drawing.Size(53, 17);
            this.ErrorNumberText.TabIndex = 21;
            this.ErrorNumberText.Text = "1234567";
            //
            // IconPanel
            //
            this.IconPanel.Location = new System.Drawing.Point(12, 16);
            this.IconPanel.Name = "IconPanel";
            this.IconPanel.Size = new System.Drawing.Size(32, 32);
            this.IconPanel.TabIndex = 22;
            this.IconPanel.Visible = false;
            //
            // ErrorDialog
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(546, 327);
            this.Controls.Add(this.ErrorNumberText);
            this.Controls.Add(this.ErrorNumberLabel);
            this.Controls.Add(this.IconPanel);
            this.Controls.Add(this.EmbeddedDetailsPanel);
            this.Controls.Add(this.DetailsLink);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.ErrorMessageText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ErrorDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Update Manager";
            this.Load += new System.EventHandler(this.OnLoad);
            this.contextMenuStrip1.ResumeLayout(false);
            this.EmbeddedDetailsPanel.ResumeLayout(false);
            this.EmbeddedDetailsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
