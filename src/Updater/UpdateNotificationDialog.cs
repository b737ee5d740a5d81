using System.Windows;

namespace Renrilin.Updater
{
    // (Shell: the windows work replaces it with its XAML window.)
    class UpdateNotificationDialog : Window
    {
        public UserResponseToUpdateNotification userResponse;
        public UpdateNotificationDialog(string newVersion, string currentVersion, string releaseNotes) { }
    }
}
