/*
 * Shows a small always-on-top notice in the bottom-right corner of the primary screen's working
 * area that fades in, stays solid, and then fades out and closes on its own. A 50 ms timer drives
 * a three-state fade machine. Time is counted only while the dialog is solid and the mouse has not
 * entered it, and entering the dialog stops any fade at full opacity. Each way of closing records
 * an ExitState, and a remind choice also records SelectedDelay, so the caller should read both
 * after the form closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Localization;

namespace Torlalor.UpdateManager
{
    /// <summary>
    /// Reminder dialog displayed in the bottom right corner when there are pending updates.
    /// </summary>
    public class UpdateReminderDialog : Form
    {
        /// <summary>
        /// Selects which branch fadeTimer_Tick runs; it starts as FadingIn and moves to Solid, then
        /// FadingOut.
        /// </summary>
        private FadeState fadeState;
        private bool mouseInDialog;
        /// <summary>
        /// Accumulates 50 per Solid tick while the mouse is outside, and triggers FadingOut at
        /// 60000.
        /// </summary>
        private int fadeMilliseconds;
        private static Dictionary<string, TimeSpan> delayOptions;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer fadeTimer;
        private System.Windows.Forms.Label lblMainTitle;
        private System.Windows.Forms.LinkLabel linkLabelInstall;
        private System.Windows.Forms.Panel panelRemind;
        private System.Windows.Forms.ComboBox cboDelayAmount;
        private System.Windows.Forms.LinkLabel linkLabelRemind;
        private System.Windows.Forms.Label lblUserMsg;
        private System.Windows.Forms.Button btnClose;

        /// <summary>
        /// The state of the dialog after it exits.
        /// </summary>
        public ReminderDialogExitState ExitState { get; set; }

        /// <summary>
        /// The amount of time the user has requested for a delay if the exit state is RemindLater.
        /// </summary>
        public TimeSpan SelectedDelay { get; private set; }

        /// <summary>
        /// Maps the localized labels shown in cboDelayAmount to their delays, so a selected label
        /// can be looked up directly when the remind link is clicked.
        /// </summary>
        private static Dictionary<string, TimeSpan> DelayOptions
        {
            get
            {
                // The table is rebuilt when its one-hour key is absent, which happens when Strings
                // now yields a different localized word than when the table was built.
                if (delayOptions == null || !delayOptions.ContainsKey("1 " + Strings.Hour))
                {
                    delayOptions = new System.Collections.Generic.Dictionary<string, TimeSpan>();
                    delayOptions.Add("1 " + Strings.Hour, TimeSpan.FromHours(1));
                    delayOptions.Add("3 " + Strings.Hours, TimeSpan.FromHours(3));
                    delayOptions.Add("1 " + Strings.Day, TimeSpan.FromDays(1));
                    delayOptions.Add("3 " + Strings.Days, TimeSpan.FromDays(3));
                    delayOptions.Add("1 " + Strings.Week, TimeSpan.FromDays(7));
                }
                return delayOptions;
            }
        }

        /// <summary>
        /// Create new instance.
        /// </summary>
        public UpdateReminderDialog() : base()
        {
            InitializeComponent();
            this.Opacity = 0.0;
            this.fadeState = FadeState.FadingIn;
            this.fadeMilliseconds = 0;
            this.mouseInDialog = false;
            this.ExitState = ReminderDialogExitState.Ignored;
            this.SelectedDelay = TimeSpan.FromHours(1);

            // Must come before DelayOptions and the text assignments below so that every label is
            // produced in the current locale.
            Strings.Culture = LocaleManager.CurrentCulture;
            // Docks the form to the corner; for example, a working area ending at 1920 by 1040
            // with a 255 by 170 form gives a location of (1665, 870). StartPosition is Manual, so
            // this location is used.
            this.Location = new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Right - this.Size.Width, Screen.PrimaryScreen.WorkingArea.Bottom - this.Size.Height);
            this.cboDelayAmount.Items.Clear();
            foreach (string key in DelayOptions.Keys)
                this.cboDelayAmount.Items.Add(key);
            // Preselects the first listed label so that cboDelayAmount.Text always holds a key of
            // DelayOptions.
            this.cboDelayAmount.SelectedIndex = 0;

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.UpdateReminderDialogCompletedLoading));

            this.lblMainTitle.Text = Strings.UpdateManagerTitle;
            this.lblUserMsg.Text = Strings.ReminderDialogMessage;
            this.linkLabelRemind.Text = Strings.RemindLinkText;
            this.linkLabelInstall.Text = Strings.InstallNowText;

            // The 50 ms interval must match the 50 added per Solid tick; fading in takes ten 0.1
            // steps, about half a second.
            this.fadeTimer.Interval = 50;
            this.fadeTimer.Start();
        }

        /// <summary>
        /// Called when it's time to draw the dialog.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x1 = lblMainTitle.Location.X;
            // Draws a separator one pixel below the title label, spanning its width.
            int y1 = (lblMainTitle.Location.Y + lblMainTitle.Size.Height) + 1;
            e.Graphics.DrawLine(SystemPens.ControlDark, new Point(x1, y1), new Point(x1 + lblMainTitle.Size.Width, y1));
        }

        private void fadeTimer_Tick(object sender, EventArgs e)
        {
            switch (this.fadeState)
            {
                case FadeState.FadingIn:
                    // Clamped at 1.0 because Form.Opacity only accepts values from 0 to 1.
                    double opacity = this.Opacity + 0.1;
                    // valid range is 0<=x<=1
                    if (opacity >= 1.0)
                    {
                        opacity = 1.0;
                        this.fadeState = FadeState.Solid;
                    }
                    this.Opacity = opacity;
                    break;
                case FadeState.FadingOut:
                    double loweredOpacity = this.Opacity - 0.1;
                    // Reaching zero closes the form as Ignored; the opacity assignment below still
                    // runs after Close.
                    if (loweredOpacity <= 0.0)
                    {
                        loweredOpacity = 0.0;
                        this.ExitState = ReminderDialogExitState.Ignored;
                        this.Close();
                    }
                    this.Opacity = loweredOpacity;
                    break;
                case FadeState.Solid:
                    if (!this.mouseInDialog)
                    {
                        // 60000 / 50 means 1200 ticks with the mouse outside before the fade-out
                        // starts.
                        this.fadeMilliseconds += 50;
                        // one minute
                        if (this.fadeMilliseconds >= 60000)
                            this.fadeState = FadeState.FadingOut;
                    }
                    break;
            }

        }

        private void linkLabelInstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ReminderDialogInstallNowClicked));
            this.ExitState = ReminderDialogExitState.SelectUpdates;
            this.Close();
        }

        private void linkLabelRemind_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ExitState = ReminderDialogExitState.RemindLater;
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessages.ReminderDialogRemindLaterClicked));
            // DropDownList style limits the text to the labels added in the constructor.
            this.SelectedDelay = DelayOptions[this.cboDelayAmount.Text];
            this.Close();
        }

        private void UpdateReminder_MouseEnter(object sender, EventArgs e)
        {
            // Forcing Solid here also cancels a fade-out that is already running.
            this.mouseInDialog = true;
            this.Opacity = 1.0;
            this.fadeState = FadeState.Solid;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Closed marks an explicit dismissal, distinct from Ignored, which is set only by the
            // automatic fade-out.
            this.ExitState = ReminderDialogExitState.Closed;
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns fadeTimer, so disposing it stops the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls and subscribes the Tick, LinkClicked, Click and MouseEnter handlers
        /// that the rest of the class relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateReminderDialog));
            this.fadeTimer = new System.Windows.Forms.Timer(this.components);
            this.lblMainTitle = new System.Windows.Forms.Label();
            this.linkLabelInstall = new System.Windows.Forms.LinkLabel();
            this.panelRemind = new System.Windows.Forms.Panel();
            this.cboDelayAmount = new System.Windows.Forms.ComboBox();
            this.linkLabelRemind = new System.Windows.Forms.LinkLabel();
            this.lblUserMsg = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.panelRemind.SuspendLayout();
            this.SuspendLayout();
            // 
            // fadeTimer
            // 
            this.fadeTimer.Tick += new System.EventHandler(this.fadeTimer_Tick);
            // 
            // lblMainTitle
            // 
            this.lblMainTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMainTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblMainTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMainTitle.Location = new System.Drawing.Point(16, 4);
            this.lblMainTitle.Name = "lblMainTitle";
            this.lblMainTitle.Size = new System.Drawing.Size(217, 32);
            this.lblMainTitle.TabIndex = 0;
            this.lblMainTitle.Text = "Update Manager";
            this.lblMainTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // linkLabelInstall
            // 
            this.linkLabelInstall.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelInstall.BackColor = System.Drawing.Color.Transparent;
            this.linkLabelInstall.Location = new System.Drawing.Point(12, 124);
            this.linkLabelInstall.Name = "linkLabelInstall";
            this.linkLabelInstall.Size = new System.Drawing.Size(225, 13);
            this.linkLabelInstall.TabIndex = 3;
            this.linkLabelInstall.TabStop = true;
            this.linkLabelInstall.Text = "Install now";
            this.linkLabelInstall.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkLabelInstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelInstall_LinkClicked);
            // 
            // panelRemind
            // 
            this.panelRemind.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.panelRemind.BackColor = System.Drawing.Color.Transparent;
            this.panelRemind.Controls.Add(this.cboDelayAmount);
            this.panelRemind.Controls.Add(this.linkLabelRemind);
            this.panelRemind.Location = new System.Drawing.Point(12, 85);
            this.panelRemind.Name = "panelRemind";
            this.panelRemind.Size = new System.Drawing.Size(225, 35);
            this.panelRemind.TabIndex = 4;
            // 
            // cboDelayAmount
            // 
            this.cboDelayAmount.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cboDelayAmount.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDelayAmount.FormattingEnabled = true;
            this.cboDelayAmount.Location = new System.Drawing.Point(104, 7);
            this.cboDelayAmount.Name = "cboDelayAmount";
            this.cboDelayAmount.Size = new System.Drawing.Size(95, 21);
            this.cboDelayAmount.TabIndex = 1;
            // 
            // linkLabelRemind
            // 
            this.linkLabelRemind.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelRemind.Location = new System.Drawing.Point(3, 8);
            this.linkLabelRemind.Name = "linkLabelRemind";
            this.linkLabelRemind.Size = new System.Drawing.Size(95, 16);
            this.linkLabelRemind.TabIndex = 0;
            this.linkLabelRemind.TabStop = true;
            this.linkLabelRemind.Text = "Remind me in";
            this.linkLabelRemind.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.linkLabelRemind.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelRemind_LinkClicked);
            // 
            // lblUserMsg
            // 
            this.lblUserMsg.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblUserMsg.BackColor = System.Drawing.Color.Transparent;
            this.lblUserMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUserMsg.Location = new System.Drawing.Point(12, 47);
            this.lblUserMsg.Name = "lblUserMsg";
            this.lblUserMsg.Size = new System.Drawing.Size(225, 34);
            this.lblUserMsg.TabIndex = 5;
            this.lblUserMsg.Text = "Updates are ready to install.";
            this.lblUserMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(234, -1);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(18, 18);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "X";
            this.btnClose.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // UpdateReminderDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(249, 146);
            this.ControlBox = false;
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lblUserMsg);
            this.Controls.Add(this.panelRemind);
            this.Controls.Add(this.linkLabelInstall);
            this.Controls.Add(this.lblMainTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateReminderDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.MouseEnter += new System.EventHandler(this.UpdateReminder_MouseEnter);
            this.panelRemind.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

    }
}
