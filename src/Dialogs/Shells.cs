using System.Windows;

namespace Renrilin
{
    // (Shells: the windows work replaces these with their XAML windows.)
    class OptionsDialog : Window { public OptionsDialog(MainWindow mainWindow) { } }
    class GettingStartedDialog : Window { }
    class TrialExpiredDialog : Window { }
}
namespace Renrilin.Updater
{
    class UpdateNotificationDialog : Window
    {
        public UserResponseToUpdateNotification userResponse;
        public UpdateNotificationDialog(string newVersion, string currentVersion, string releaseNotes) { }
    }
}
