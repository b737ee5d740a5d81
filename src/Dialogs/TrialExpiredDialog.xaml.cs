/*
 * Offers the buy page or closing; a failure to open the page is only logged, and the window closes
 * either way.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Renrilin
{
    /// <summary>
    /// Shown when the trial time of a streaming session is over.
    /// </summary>
    public partial class TrialExpiredDialog : Window
    {
        public TrialExpiredDialog()
        {
            this.InitializeComponent();
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With a URL, Process.Start opens it through the shell's default handler.
                Process.Start(MainWindow.BuyURL);
            }
            catch (Exception ex)
            {
                Trace.TraceError("TrialExpiredDialog: unable to open the buy page: " + ex.Message);
            }
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
