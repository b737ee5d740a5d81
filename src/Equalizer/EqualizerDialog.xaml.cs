/*
 * Shows the equalizer settings window, with its grid bound to the shared Equalizer instance, and
 * saves the settings when the window closes.
 */
using System.ComponentModel;
using System.Windows;

namespace Renrilin.Equalizer
{
    /// <summary>
    /// Interaction logic for EqualizerDialog.xaml
    /// </summary>
    public partial class EqualizerDialog : Window
    {
        public EqualizerDialog()
        {
            InitializeComponent();
            MainGrid.DataContext = Renrilin.Equalizer.Equalizer.getInstance();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Bound controls only change the in-memory settings, so saving here makes them
            // persist.
            Util.GeneralUtils.SaveSettings();
        }
    }
}
