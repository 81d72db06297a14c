using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager
{
	public partial class ErrorReminderDialog : Form
	{
		public ErrorReminderDialog(int errorNum, string errorDescription, string details, bool showErrorOnDialog)
		{
			InitializeComponent();

			// The dialog starts fully transparent and the timer fades it in.
			Opacity = 0.0;
			_state = FadeState.FadingIn;
			_elapsed = 0;
			_mouseOver = false;
			ExitState = ReminderDialogExitState.Ignored;

			// Save details for error click
			_errorNum = errorNum;
			_errorDescription = errorDescription;
			_details = details;

            // Log it - ignoring exceptions
            Logger.DefaultInstance.TryLog( this, LogMessages.GetLogMessage( "ErrorReminderDialog.ErrorReminderDialog().()" ) );

			Strings.Culture = LocaleManager.CurrentCulture;

			// Fill the labels
			m_titleLabel.Text = Strings.UpdateManagerTitle;
			m_changeSettingsButton.Text = Strings.ChangeSettingsText;
			m_openUpWindowButton.Text = Strings.ViewDetailsText;

		    if (showErrorOnDialog)
		    {
		        m_Message.Text = errorDescription;
		    }
		    else
		    {
                m_Message.Text = Strings.ErrorReminderDialogText;
            }

			_icon = SystemIcons.Error;

			// Set the message height correctly
			AdjustMessageTextSize();

			// Set the location
			Rectangle workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			int right = workingArea.Right;
			int bottom = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom;
			// This is the bottom-right corner of the primary screen's working area. It must follow
			// AdjustMessageTextSize, which changes Height.
			this.Location = new Point(right - this.Size.Width, bottom - this.Size.Height);

			// Start the fade-in
			m_animTimer.Interval = 50;
			m_animTimer.Start();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// Horizontal line
			Point start = m_titleLabel.Location;
			int startX = start.X;
			int startY = m_titleLabel.Location.Y + m_titleLabel.Size.Height + 1;
			e.Graphics.DrawLine(SystemPens.ControlDark, new Point(startX, startY), new Point(startX + m_titleLabel.Size.Width, startY));

			// Icon
			if (_icon != null)
			{
				e.Graphics.DrawIcon(_icon, new Rectangle(m_iconControl.Location, m_iconControl.Size));
			}
		}

		private void AdjustMessageTextSize()
		{
			int oldHeight = m_Message.Height;

			/* CD-25525 Estimate the number of newlines the text will have given the size constraints
			 * and resize the height of the text box so it fits correctly, otherwise the
			 * text will be cut off.
			 * This is done by adding the number of lines plus any newlines that are in the text.
			 * Then multiply by the heigh of the font used.
			 * */
			int newlineEstimate = m_Message.Lines.Length + 1;

		    foreach (string line in m_Message.Lines)
		    {
                newlineEstimate += line.Length / 35; //from testing 35 characters per line was the max length that worked
            }
                
			
			if (newlineEstimate > 10)
			{
				m_Message.Height = (5 + (10 * m_Message.Font.Height));
				m_Message.ScrollBars = ScrollBars.Vertical;
			}
			else
			{
				m_Message.Height = (5 + newlineEstimate * m_Message.Font.Height);
				m_Message.ScrollBars = ScrollBars.None;
			}

			// Adjust our height
			int ourDelta = m_Message.Height - oldHeight;
			// The form grows or shrinks by the same amount, so the layout below the message keeps
			// its spacing.
			Height += ourDelta;
		}


		private void OnAnimTimerTick(object sender, System.EventArgs e)
		{
			if (_state == FadeState.FadingIn)
			{
				double newOpacity = Opacity + 0.1;

				if (newOpacity >= 1.0)
				{
					newOpacity = 1.0;
					_state = FadeState.Solid;
				}

				Opacity = newOpacity;
			}
			else if (_state == FadeState.FadingOut)
			{
				double newOpacity = Opacity - 0.1;

				if (newOpacity <= 0.0)
				{
					newOpacity = 0.0;
					// A timed-out fade ends as Ignored, which tells it apart from the close
					// button.
					ExitState = ReminderDialogExitState.Ignored;
					Close();
				}

				Opacity = newOpacity;
			}
			else if ((_state == FadeState.Solid) && (!_mouseOver))
			{
				_elapsed += 50;

				if (_elapsed >= 60000)
				{
					_state = FadeState.FadingOut; 
				}
			}
		}

		private void OnMouseEnter(object sender, System.EventArgs e)
		{
			// Nothing in this class clears _mouseOver, so once the mouse has entered, the dialog
			// no longer times out.
			_mouseOver = true;
			Opacity = 1.0;
			_state = FadeState.Solid;
		}

		private void OnCloseButtonClicked(object sender, System.EventArgs e)
		{
			ExitState = ReminderDialogExitState.Closed;
			Close();
		}

		private void OnSettingsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ExitState = ReminderDialogExitState.ChangeSettings;
			Close();
		}

		private void OnErrorLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The error dialog is modal, and the reminder stays open behind it.
			using (ErrorDialog dlg = new ErrorDialog( _errorNum, _errorDescription, _details, _icon))
			{
				dlg.StartPosition = FormStartPosition.CenterScreen;

				dlg.ShowDialog();
			}
		}


		#region Data members

		private FadeState _state;
		private bool _mouseOver;
		private int _elapsed;
		private Icon _icon;
		private int _errorNum;
		private string _errorDescription;
		private string _details;
		private ReminderDialogExitState _exitState;
		#endregion Data members

		public ReminderDialogExitState ExitState
		{
			get
			{
				return _exitState;
			}
			set
			{
				_exitState = value;
			}
		}
	}
}
