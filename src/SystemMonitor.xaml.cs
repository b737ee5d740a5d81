/*
 * Window whose bindings read the shared AudioSource instance and whose itemsControl lists the
 * shared DeviceController's devices.
 */
using System.Windows;
using System.Windows.Controls;

namespace Renrilin
{
    public partial class SystemMonitor : Window
    {
        public SystemMonitor()
        {
            InitializeComponent();

            DataContext = AudioSource.Instance;
            itemsControl.ItemsSource = DeviceController.Instance.Devices;
        }
    }
}
