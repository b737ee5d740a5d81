using System.Windows;

namespace Renrilin.Updater
{
    /// <summary>
    /// Tells of a new version; the button pressed is left in userResponse (None when the window
    /// is closed without one).
    /// </summary>
    internal partial class UpdateNotificationDialog : Window
    {
        public UserResponseToUpdateNotification userResponse;

        public UpdateNotificationDialog(string newVersion, string currentVersion, string releaseNotes)
        {
            InitializeComponent();
            versionText.Text = "Version " + newVersion + " (this is version " + currentVersion + ")";
            releaseNotesText.Text = releaseNotes;
        }

        private void RemindMeLater_Click(object sender, RoutedEventArgs e)
        {
            userResponse = UserResponseToUpdateNotification.RemindMeLater;
            Close();
        }

        private void SkipThisVersion_Click(object sender, RoutedEventArgs e)
        {
            userResponse = UserResponseToUpdateNotification.SkipThisVersion;
            Close();
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            userResponse = UserResponseToUpdateNotification.Update;
            Close();
        }
    }
}
