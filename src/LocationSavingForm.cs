using System;
using System.Windows.Forms;
using System.Drawing;

namespace Torlalor.UpdateManager
{
	/// <summary>
	/// This is a derived from form for all dialogs that load and save there locations.
	/// </summary>
    public class LocationSavingForm : Form
    {
        // Holds the last dialogs location
        private static Point lastDialogLocation = new Point(-32000, -32000);

        /// <summary>
        /// Gets a location point for the Dialog. This calculates which quadrant of the display the dialog will be placed.
        /// In addition if the location is off screen it will be offset to the center of the screen 
        /// </summary>
        /// <param name="bounds">The Size of the dialog we're positioning</param>
        /// <returns>The left top location of the dialog</returns>
        protected static Point GetLastDialogLocation(Rectangle bounds)
        {
            // The saved point is a dialog's center, so half the size is subtracted to get the
            // top-left corner. For example, a center of (500,400) and a 200x100 dialog give
            // (400,350).
            Point nextDialogLocation = new Point(lastDialogLocation.X - bounds.Width / 2, lastDialogLocation.Y - bounds.Height / 2);

            // The check is against the primary screen's working area measured from 0,0. If any
            // edge falls outside it, the dialog is centered on that area instead.
            if ((nextDialogLocation.X < 0) || 
                (nextDialogLocation.X + bounds.Width > Screen.PrimaryScreen.WorkingArea.Width) ||
                (nextDialogLocation.Y < 0) ||
                (nextDialogLocation.Y + bounds.Height > Screen.PrimaryScreen.WorkingArea.Height))
                nextDialogLocation = new Point((Screen.PrimaryScreen.WorkingArea.Width / 2) - (bounds.Width / 2), (Screen.PrimaryScreen.WorkingArea.Height / 2) - (bounds.Height / 2));

            return nextDialogLocation;
        }

        /// <summary>
        /// Static method for saving the location of the most recently moved / placed dialog
        /// </summary>
        /// <param name="bounds">The dialogs bounds</param>
        protected static void SetLastDialogLocation(Rectangle bounds)
        {
            // A negative X or Y resets the saved center to the middle of the primary working area.
            if ((bounds.X < 0) ||
                (bounds.Y < 0)
                )
                lastDialogLocation = new Point(Screen.PrimaryScreen.WorkingArea.Width / 2, Screen.PrimaryScreen.WorkingArea.Height / 2);
            else
                lastDialogLocation = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }

        /// <summary>
        /// Called when the Dialog Location is changed
        /// </summary>
        /// <param name="e">see Base.OnLocationChanged</param>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);

            SetLastDialogLocation(Bounds);
        }

        /// <summary>
        /// Called when ever the dialog is displayed
        /// </summary>
        /// <param name="e">see Base.OnLoad</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Assigning Location raises OnLocationChanged, which saves this placement as the new
            // last location.
            Location = GetLastDialogLocation(Bounds);
        }
    }
}
