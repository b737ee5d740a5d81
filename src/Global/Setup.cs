namespace Renrilin.Global {
    using System.Windows;
    using System.Windows.Markup;

    /// <summary>
    /// Static shortcuts that forward to the Renrilin settings and the current WPF application.
    /// </summary>
    class Settings {
        public static Renrilin.Properties.Settings Default {
            get { return Renrilin.Properties.Settings.Default; }
        }
    }

    class App {
        public static System.Windows.Application Current{
            get { return System.Windows.Application.Current;}
        }
    }
}
