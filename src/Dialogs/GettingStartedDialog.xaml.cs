/*
 * Shows the getting-started window, which its close button simply closes.
 */
using System.Windows;

namespace Renrilin
{
    public partial class GettingStartedDialog : Window
    {
        public GettingStartedDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
