namespace Torlalor.UpdateManager
{
	partial class ErrorReminderDialog
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorReminderDialog));
			this.m_animTimer = new System.Windows.Forms.Timer(this.components);
			this.m_titleLabel = new System.Windows.Forms.Label();
			this.m_changeSettingsButton = new System.Windows.Forms.LinkLabel();
			this.m_closeButton = new System.Windows.Forms.Button();
			this.m_iconControl = new System.Windows.Forms.Panel();
			this.m_openUpWindowButton = new System.Windows.Forms.LinkLabel();
			this.m_Message = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// m_animTimer
			// 
			this.m_animTimer.Tick += new System.EventHandler(this.OnAnimTimerTick);
			// 
			// m_titleLabel
			// 
			this.m_titleLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_titleLabel.Font = new System.Drawing.Font(System.Windows.Forms.Control.DefaultFont.FontFamily, 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.m_titleLabel.Location = new System.Drawing.Point(16, 4);
			this.m_titleLabel.Name = "m_titleLabel";
			this.m_titleLabel.Size = new System.Drawing.Size(217, 32);
			this.m_titleLabel.TabIndex = 0;
			this.m_titleLabel.Text = "Title";
			this.m_titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// m_changeSettingsButton
			// 
			this.m_changeSettingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_changeSettingsButton.Location = new System.Drawing.Point(12, 124);
			this.m_changeSettingsButton.Name = "m_changeSettingsButton";
			this.m_changeSettingsButton.Size = new System.Drawing.Size(225, 13);
			this.m_changeSettingsButton.TabIndex = 3;
			this.m_changeSettingsButton.TabStop = true;
			this.m_changeSettingsButton.Text = "Change settings";
			this.m_changeSettingsButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.m_changeSettingsButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnSettingsLinkClicked);
			// 
			// m_closeButton
			// 
			this.m_closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.m_closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.m_closeButton.Font = new System.Drawing.Font(System.Windows.Forms.Control.DefaultFont.FontFamily, 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.m_closeButton.Location = new System.Drawing.Point(234, -1);
			this.m_closeButton.Name = "m_closeButton";
			this.m_closeButton.Size = new System.Drawing.Size(18, 18);
			this.m_closeButton.TabIndex = 6;
			this.m_closeButton.Text = "X";
			this.m_closeButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.m_closeButton.UseVisualStyleBackColor = true;
			this.m_closeButton.Click += new System.EventHandler(this.OnCloseButtonClicked);
			// 
			// m_iconControl
			// 
			this.m_iconControl.Location = new System.Drawing.Point(12, 48);
			this.m_iconControl.Name = "m_iconControl";
			this.m_iconControl.Size = new System.Drawing.Size(32, 32);
			this.m_iconControl.TabIndex = 7;
			this.m_iconControl.Visible = false;
			// 
			// m_openUpWindowButton
			// 
			this.m_openUpWindowButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_openUpWindowButton.Location = new System.Drawing.Point(12, 111);
			this.m_openUpWindowButton.Name = "m_openUpWindowButton";
			this.m_openUpWindowButton.Size = new System.Drawing.Size(225, 13);
			this.m_openUpWindowButton.TabIndex = 8;
			this.m_openUpWindowButton.TabStop = true;
			this.m_openUpWindowButton.Text = "View details";
			this.m_openUpWindowButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.m_openUpWindowButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnErrorLinkClicked);
			// 
			// m_Message
			// 
			this.m_Message.BackColor = System.Drawing.SystemColors.Control;
			this.m_Message.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.m_Message.Location = new System.Drawing.Point(50, 49);
			this.m_Message.Multiline = true;
			this.m_Message.Name = "m_Message";
			this.m_Message.ReadOnly = true;
			this.m_Message.Size = new System.Drawing.Size(187, 58);
			this.m_Message.TabIndex = 9;
			this.m_Message.Text = "Message";
			// 
			// ErrorReminderDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(249, 146);
			this.ControlBox = false;
			this.Controls.Add(this.m_Message);
			this.Controls.Add(this.m_openUpWindowButton);
			this.Controls.Add(this.m_iconControl);
			this.Controls.Add(this.m_closeButton);
			this.Controls.Add(this.m_changeSettingsButton);
			this.Controls.Add(this.m_titleLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ErrorReminderDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.TopMost = true;
			this.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Timer m_animTimer;
		private System.Windows.Forms.Label m_titleLabel;
		private System.Windows.Forms.LinkLabel m_changeSettingsButton;
		private System.Windows.Forms.Button m_closeButton;
		private System.Windows.Forms.Panel m_iconControl;
		private System.Windows.Forms.LinkLabel m_openUpWindowButton;
		private System.Windows.Forms.TextBox m_Message;
	}
}
