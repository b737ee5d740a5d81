using System.Windows;

namespace Renrilin
{
    // (Shell: the licence work replaces it with its XAML window.)
    class TrialExpiredDialog : Window { }
}
