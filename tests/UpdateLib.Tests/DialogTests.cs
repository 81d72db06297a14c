/*
 * Drives the reminder, error and file-in-use dialogs in-process: dialogs are shown modelessly,
 * their controls are found by name through TestDialogs, and clicks go through PerformClick or a
 * link click raised by reflection. A dialog that another call opens is caught with
 * TestDialogs.WhenShown, whose handler reads it and closes it. Results are checked through exit
 * states, the chosen delay, control texts and dialog positions.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Xunit;

namespace UpdateLib.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Clicks a link label as the user does.
        /// </summary>
        private static void ClickLink(Control parent, string name)
        {
            var link = TestDialogs.Find<LinkLabel>(parent, name);
            // OnLinkClicked is protected, so it is invoked by reflection with the label's first
            // link and the left button, which raises LinkClicked as a user click would; a label
            // with no links fails at Links[0].
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0], MouseButtons.Left) });
        }

        private static UpdateReminderDialog ShownReminder()
        {
            // Show, not ShowDialog, so the dialog opens without blocking and the test can set and
            // click its controls.
            var dialog = new UpdateReminderDialog();
            dialog.Show();
            return dialog;
        }

        [Fact]
        public void UpdateReminderDialog_ExitStateFollowsTheChoice()
        {
            using (UpdateReminderDialog install = ShownReminder(), remind = ShownReminder(), close = ShownReminder())
            {
                Assert.Equal(Strings.ReminderDialogMessage, TestDialogs.Find<Label>(install, "lblUserMsg").Text);
                ClickLink(install, "linkLabelInstall");
                // Index 2 of the delay list is expected to give a delay of one day, which is
                // checked below.
                TestDialogs.Find<ComboBox>(remind, "cboDelayAmount").SelectedIndex = 2;
                ClickLink(remind, "linkLabelRemind");
                TestDialogs.Find<Button>(close, "btnClose").PerformClick();

                Assert.Equal(ReminderDialogExitState.SelectUpdates, install.ExitState);
                Assert.Equal(ReminderDialogExitState.RemindLater, remind.ExitState);
                Assert.Equal(TimeSpan.FromDays(1), remind.SelectedDelay);
                Assert.Equal(ReminderDialogExitState.Closed, close.ExitState);
            }
        }

        [Fact]
        public void ErrorReminderDialog_ShowsTheMessageAndOpensTheErrorDialog()
        {
            // The last argument picks the text: true shows the given message, false shows the
            // general reminder text.
            using (var reminder = new ErrorReminderDialog(3023, "No CD with updates was found.", "Insert the CD.", true))
            using (var general = new ErrorReminderDialog(3023, "No CD with updates was found.", "Insert the CD.", false))
            {
                reminder.Show();
                string number = null, message = null, details = null;
                // Registered before the link opens the ErrorDialog; the handler copies its number,
                // message and details, then closes it.
                TestDialogs.WhenShown<ErrorDialog>(dialog =>
                {
                    number = TestDialogs.Find<Label>(dialog, "ErrorNumberText").Text;
                    message = TestDialogs.Find<TextBox>(dialog, "ErrorMessageText").Text;
                    details = TestDialogs.Find<TextBox>(dialog, "ErrorDetailsText").Text;
                    dialog.Close();
                });

                Assert.Equal("No CD with updates was found.", TestDialogs.Find<TextBox>(reminder, "m_Message").Text);
                Assert.Equal(Strings.ErrorReminderDialogText, TestDialogs.Find<TextBox>(general, "m_Message").Text);
                ClickLink(reminder, "m_openUpWindowButton");
                // The settings link ends the reminder with ExitState ChangeSettings.
                ClickLink(reminder, "m_changeSettingsButton");

                Assert.Equal("3023", number);
                Assert.Equal("No CD with updates was found.", message);
                Assert.Equal("Insert the CD.", details);
                Assert.Equal(ReminderDialogExitState.ChangeSettings, reminder.ExitState);
            }
        }

        [Fact]
        public void ErrorDialog_Show_GivesNumberMessageAndToggledDetails()
        {
            // noDetailsLink starts true so the final assertion fails if the nested handler never
            // runs.
            bool collapsed = false, expanded = false, noDetailsLink = true;
            string details = null;
            TestDialogs.WhenShown<ErrorDialog>(dialog =>
            {
                var link = TestDialogs.Find<LinkLabel>(dialog, "DetailsLink");
                var panel = TestDialogs.Find<GroupBox>(dialog, "EmbeddedDetailsPanel");
                collapsed = !panel.Visible && link.Text == Strings.MoreDetailsText;
                ClickLink(dialog, "DetailsLink");
                expanded = panel.Visible && link.Text == Strings.LessDetailsText;
                details = TestDialogs.Find<TextBox>(dialog, "ErrorDetailsText").Text;
                // Registered inside the first handler, so it catches the second ErrorDialog,
                // opened with the first as its owner; that one has no details, and its details
                // link is hidden.
                TestDialogs.WhenShown<ErrorDialog>(second =>
                {
                    noDetailsLink = TestDialogs.Find<LinkLabel>(second, "DetailsLink").Visible;
                    TestDialogs.Find<Button>(second, "OkButton").PerformClick();
                });
                ErrorDialog.Show(dialog, 3029, "Inaccessible");
                TestDialogs.Find<Button>(dialog, "OkButton").PerformClick();
            });

            // The exception supplies the details text, which shows the exception's type name and
            // message.
            ErrorDialog.Show(null, 3023, "No CD", new InvalidOperationException("drive missing"), SystemIcons.Warning);

            Assert.True(collapsed);
            Assert.True(expanded);
            Assert.Contains("InvalidOperationException: drive missing", details);
            Assert.False(noDetailsLink);
        }

        [Fact]
        public void LocationSavingForm_PlacesTheNextDialogWhereTheLastOneStood()
        {
            using (var first = new FileInUseDialog())
            using (var second = new FileInUseDialog())
            {
                first.Show();
                // Moving the first dialog before the second opens shows that the second takes the
                // first's last position.
                first.Location = new Point(120, 90);
                second.Show();

                Assert.Equal(first.Location, second.Location);
            }
        }
    }
}
