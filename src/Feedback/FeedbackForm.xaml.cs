/*
 * Window that collects free-text feedback and focuses the text box on creation. Its three click
 * handlers either just close, or record the current Renrilin version as FeedbackIgnoreVersion and
 * save settings before closing, sending the text first when there is any.
 */
using System.Windows;
using System.Windows.Controls;

namespace Renrilin.Feedback {
    public partial class FeedbackForm : Window {

        private bool userTriggered;

        /// <summary>
        /// Setting true hides buttonLater and buttonSkip (Hidden keeps their layout space); false
        /// shows them again. The setter touches the controls, so it only works after
        /// InitializeComponent has run.
        /// </summary>
        public bool UserTriggerred {
            get { return this.userTriggered; }
            set {
                this.userTriggered = value;
                if (value){
                    buttonLater.Visibility = System.Windows.Visibility.Hidden;
                    buttonSkip.Visibility = System.Windows.Visibility.Hidden;
                } else {
                    buttonLater.Visibility = System.Windows.Visibility.Visible;
                    buttonSkip.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }


        public FeedbackForm() {
            InitializeComponent();
            feedbackText.Focus();
        }


        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Properties.Settings.Default.FeedbackIgnoreVersion = Util.EnvironmentCheck.RenrilinVersion().ToString();
            Util.GeneralUtils.SaveSettings();
            Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e) {
            // Empty text sends nothing and leaves the stored version unchanged, but the window
            // still closes.
            if (feedbackText.Text!=null && feedbackText.Text.Length>0) {
                FeedbackSender.SendFeedback(feedbackText.Text);
                Properties.Settings.Default.FeedbackIgnoreVersion = Util.EnvironmentCheck.RenrilinVersion().ToString();
                Util.GeneralUtils.SaveSettings();
            }
            Close();
        }
    }
}
