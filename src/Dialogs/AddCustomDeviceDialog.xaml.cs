/*
 * Collects a name, IP address, port and device type for a manually added device. It validates them
 * and passes them to DeviceController.Instance.AddManualDevice, then closes the window.
 * Preview-text handlers filter typed characters per field, and TypeChanged fills in a default port
 * whenever the type selection changes. The OK handler still runs the full validation, because
 * character filtering alone does not make a well-formed address or port.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Renrilin.Dialogs
{
    /// <summary>
    /// Interaction logic for AddCustomDeviceDialog.xaml
    /// </summary>
    public partial class AddCustomDeviceDialog : Window
    {
        public AddCustomDeviceDialog()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        { 
            // Trimmed values are written back into the boxes, so the checks below and the values
            // passed on use the trimmed text; a field holding only spaces counts as empty.
            NameTextBox.Text = NameTextBox.Text.Trim();
            PortTextBox.Text = PortTextBox.Text.Trim();
            IPTextBox.Text = IPTextBox.Text.Trim();

            // Checks run in order and stop at the first failure, so the user sees one message at a
            // time and the dialog stays open for correction.
            if (NameTextBox.Text.Length == 0 )
            {
                MessageBox.Show("Name cannot be empty", "RenriLin", MessageBoxButton.OK);
                return;
            }
            if (PortTextBox.Text.Length == 0)
            {
                MessageBox.Show("Port cannot be empty", "RenriLin", MessageBoxButton.OK);
                return;
            }
            if (IPTextBox.Text.Length == 0)
            {
                MessageBox.Show("IP Address cannot be empty", "RenriLin", MessageBoxButton.OK);
                return;
            }
            if (!IsIPv4(IPTextBox.Text))
            {
                MessageBox.Show("IP Address is invalid", "RenriLin", MessageBoxButton.OK);
                return;
            }

            ushort port;

            // Parsing into ushort rejects anything outside 0 to 65535, so text such as "70000"
            // fails here.
            if (!ushort.TryParse(PortTextBox.Text, out port))
            {
                MessageBox.Show("Invalid Port number", "RenriLin", MessageBoxButton.OK);
                return;
            }

            if (port > 65535)
            {
                MessageBox.Show("Invalid Port number", "RenriLin", MessageBoxButton.OK);
                return;
            }

            // Check the selected type and set specs accordingly
            bool isShairport = false, sendUnencrypted = false, useDacpV1 = false;

            // Only the start of the visible combo box text is compared, upper-cased, so the match
            // ignores case and any trailing wording.
            if (TypeComboBox.Text.ToUpper().StartsWith("SHAIRPORT"))
            {
                isShairport = true;
            }
            // A DAComboBox choice starting with NONE or TYPE 1 sets sendUnencrypted, and
            // AddManualDevice receives the negation of that flag.
            if (DAComboBox.Text.ToUpper().StartsWith("NONE") || DAComboBox.Text.ToUpper().StartsWith("TYPE 1"))
            {
                sendUnencrypted = true;
            }
            if (TypeComboBox.Text.ToUpper().StartsWith("APPLE TV (4TH"))
            {
                useDacpV1 = true;
            }


            DeviceController.Instance.AddManualDevice(IPTextBox.Text, port, NameTextBox.Text, !sendUnencrypted, isShairport, useDacpV1);

            Close();
        }
        public static bool IsIPv4(string value)
        {
            // Accepts only dotted-quad text, which is exactly four dot-separated parts, each a
            // plain decimal from 0 to 255; "1.2.3" has three parts, and "1..2.3" has an empty part
            // that fails TryParse.
            var units = value.Split('.');

            if (units.Length != 4)
            {
                return false;
            }

            // If all the units in the IP are numbers and within [0,255] keep going, else return false
            foreach (var unit in units)
            {
                int current_value;
                if (int.TryParse(unit, out current_value))
                {
                    if (current_value.ToString().Length.Equals(unit.Length) && current_value >= 0 && current_value <= 255)
                        continue;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes without calling AddManualDevice, so nothing is added.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NamePreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^a-zA-Z0-9]");
            // Setting Handled discards the typed text; here anything other than ASCII letters and
            // digits is dropped.
            e.Handled = regex.IsMatch(e.Text);
        }
        private void PortPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void IPPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Every character of the composition is checked; a paste can bring several.
            if (e.Text.Any(c => c != '.' && !char.IsNumber(c)))
            {
                e.Handled = true;
            }
        }

        private void TypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before these named fields are assigned, hence the null guard.
            if (TypeComboBox == null || PortTextBox == null) return;

            // A type change overwrites whatever port was typed: index 3 gives 1024, index 2 gives
            // 7000, and every other index gives 5000.
            if (TypeComboBox.SelectedIndex == 3)
            {
                PortTextBox.Text = "1024";
            }
            else if (TypeComboBox.SelectedIndex == 2)
            {
                PortTextBox.Text = "7000";
            }
            else
            {
                PortTextBox.Text = "5000";
            }
        }
    }
}
