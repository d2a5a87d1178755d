/*
 * Shows a disclosure agreement for one license file. Once its checkbox is ticked, the window
 * activates or renews that license through ActivationRoutines, depending on the renewal flag given
 * to the constructor, and then closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for DisclosureWindow.xaml
    /// </summary>
    public partial class DisclosureWindow : Window
    {
        private string fileName = string.Empty;
        private License license = null;
        private bool renewal = false;
        public DisclosureWindow(string fileName, License license, bool renewal)
        {
            InitializeComponent();

            this.fileName = fileName;
            this.renewal = renewal;
            this.license = license;

            // Button visibility is set on Loaded, after InitializeComponent has created the
            // controls, so exactly one of the activate and renew buttons is visible.
            this.Loaded += DisclosureWindow_Loaded;

            
        }

        private void DisclosureWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if(renewal)
            {
                button_activate.Visibility = Visibility.Collapsed;
                button_renew.Visibility = Visibility.Visible;
            }
            else
            {
                button_activate.Visibility = Visibility.Visible;
                button_renew.Visibility = Visibility.Collapsed;
            }
        }

        private void button_activate_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an unchecked or indeterminate box counts as not
            // accepted; the user gets only a warning and the window stays open.
            if(checkbox_disclosure_agreement.IsChecked.GetValueOrDefault())
            {
                ActivationRoutines.ActivateLicense(fileName, license);
                this.Close();
            }
            else
            {
                MessageBox.Show(this, "Please accept disclosure agreement", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void button_renew_Click(object sender, RoutedEventArgs e)
        {
            if (checkbox_disclosure_agreement.IsChecked.GetValueOrDefault())
            {
                ActivationRoutines.RenewLicense(fileName, license);
                this.Close();
            }
            else
            {
                MessageBox.Show(this, "Please accept disclosure agreement", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
