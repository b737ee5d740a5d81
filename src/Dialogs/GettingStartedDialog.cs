using System.Windows;

namespace Renrilin
{
    // (Shell: the windows work replaces it with its XAML window.)
    class GettingStartedDialog : Window { }
}
