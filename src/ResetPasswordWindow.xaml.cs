/*
 * Resets a password in two steps. The first button checks that the lowercased email belongs to a
 * registered user and then reveals the password boxes and the reset button. The reset button
 * validates the entries and replaces the stored hash and salt with new ones from
 * UserRoutines.CreatePasswordHash, writing directly to the user key that
 * RegistryRoutines.GetUserDetails locates.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for ResetPasswordWindow.xaml
    /// </summary>
    public partial class ResetPasswordWindow : Window
    {
        public ResetPasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The email is lowercased before the lookup, and UserExists compares exact strings, so
        /// only an email stored in lowercase matches.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (RegistryRoutines.UserExists(textbox_email.Text.ToLower()))
            {
                passwordbox_password.Visibility = Visibility.Visible;
                passwordbox_confirm_password.Visibility = Visibility.Visible;
                button_next.Visibility = Visibility.Collapsed;
                button_reset.Visibility = Visibility.Visible;
            }
            else
            {
                MessageBox.Show(this, "Email does not exist", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns an empty string when the entries are usable, otherwise the first error found. A
        /// mismatch is checked before blankness, and a whitespace-only password counts as blank
        /// while other passwords keep their spaces.
        /// </summary>
        private string CanReset()
        {
            string response = "";

            if (passwordbox_password.Password.ToString() != passwordbox_confirm_password.Password.ToString())
            {
                response = "Passwords don't match";
            }
            else if (passwordbox_password.Password.ToString().Trim() == "")
            {
                response = "Password invalid";
            }

            return response;
        }

        /// <summary>
        /// Reads the email box again, so this acts on whatever it holds now, which need not be the
        /// email checked by Button_Click.
        /// </summary>
        private void button_reset_Click(object sender, RoutedEventArgs e)
        {
            string response = CanReset();

            if (response == "")
            {
                try
                {
                    User user = RegistryRoutines.GetUserDetails(new User { UserEmail = textbox_email.Text.ToLower() });
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryRoutines._registryPath + user.UserId, true);


                    // Only pdh and pds are rewritten, so the profile values in the key stay as
                    // they were; the window closes only after success.
                    UserRoutines.CreatePasswordHash(passwordbox_password.Password.ToString(), out byte[] PasswordHash, out byte[] PasswordSalt);

                    key.SetValue("pdh", PasswordHash, RegistryValueKind.Binary);
                    key.SetValue("pds", PasswordSalt, RegistryValueKind.Binary);

                    key.Close();

                    MessageBox.Show(this, "Reset Successful", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                }
                catch (Exception ex)
                {
                    App.log4Net.Error(ex.ToString());
                    MessageBox.Show(this, "Reset password failed, process ran into an error. Please contact support", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            else
            {
                MessageBox.Show(this, response, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
    }
}
