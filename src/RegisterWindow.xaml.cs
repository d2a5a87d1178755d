/*
 * Collects and checks a new user's details in a registration window, then stores them. Register
 * calls CanRegister, which runs the checks in a fixed order and returns the first error message,
 * or an empty string if all pass. Only on an empty result does Register normalise the fields,
 * derive a password hash and salt, and pass everything to RegistryRoutines.RegisterUser. The key
 * handlers keep each plain text box and its password box holding the same text, so the show/hide
 * toggle can swap which one is visible without losing input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace PELSARA.EncryptionTool
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns an empty string when every check passes, otherwise the message of the first
        /// check that fails, so later fields are not checked until earlier ones are valid.
        /// </summary>
        public string CanRegister()
        {
            ComboBoxItem prefixItem = combobox_select_prefix.SelectedItem as ComboBoxItem;
            string result = "";

            // With no date selected the current date is used, which then fails the age check, so a
            // missing birth date is reported as invalid.
            DateTime dateOfBirth = datepicker.SelectedDate.HasValue ? System.DateTime.Parse(datepicker.SelectedDate.ToString()) : System.DateTime.Now;

            // The placeholder item counts as no prefix chosen.
            if (prefixItem.Content.ToString() == "Prefix (required)")
            {
                result = "Please select a prefix";
            }
            else if (((textbox_first_name.Text.Trim() == "") || Regex.Match(textbox_first_name.Text, @"[^A-Za-z]").Success || textbox_first_name.Text.Length < 2) //First Name Requirements
            || textbox_first_name.Text.Length >= 100)
            {
                result = "Invalid First Name";
            }
            else if (((textbox_last_name.Text.Trim() == "") || Regex.Match(textbox_last_name.Text, @"[^A-Za-z]").Success || textbox_last_name.Text.Length < 2) //Last Name Requirements
            || textbox_last_name.Text.Length >= 100)
            {
                result = "Invalid Last Name";
            }
            else if (System.DateTime.Now.Year - dateOfBirth.Year <= 9)
            {
                result = "Invalid Date of Birth";
            }
            else if (Regex.Match(textbox_title.Text, @"[^A-Za-z ]").Success || textbox_title.Text.Length >= 100)
            {
                result = "Invalid Title/Role";
            }
            else if (textbox_organization.Text.Length >= 100)
            {
                result = "Invalid Organization Name";
            }
            else if (!Regex.Match(textbox_email.Text.ToLower().Trim(), @"^[\w-\.]+@([\w-]+\.)+[\w-]{2,10}$").Success) //Email Requirements
            {
                result = "Invalid email";
            }
            else if (passwordbox_password.Password.ToString().ToLower().Trim() == "")
            {
                result = "Password required";
            }
            else if (passwordbox_password.Password.ToString() != passwordbox_confirm_password.Password.ToString())
            {
                result = "Passwords don't match";
            }
            else if (RegistryRoutines.UserExists(textbox_email.Text.ToLower().Trim()))
            {
                result = "User email already exists";
            }

            return result;
        }

        /// <summary>
        /// Reports either the success message and closes the window, or the error from CanRegister
        /// and leaves the window open for correction.
        /// </summary>
        private void Register(object sender, RoutedEventArgs e)
        {
            string result = CanRegister();
            if (result == "")
            {
                ComboBoxItem prefixItem = combobox_select_prefix.SelectedItem as ComboBoxItem;
                string email = textbox_email.Text.ToLower().Trim();
                string prefix = prefixItem.Content.ToString();
                string first_name = StaticRoutines.FirstLetterToUpper(textbox_first_name.Text.ToLower());
                string last_name = StaticRoutines.FirstLetterToUpper(textbox_last_name.Text.ToLower());
                string title = StaticRoutines.FirstLetterToUpper(textbox_title.Text.ToLower());
                string organization = StaticRoutines.FirstLetterToUpper(textbox_organization.Text.ToLower());
                // SelectedDate is set here, since an unset date fails the age check in
                // CanRegister; the date is stored as day/month/year in invariant culture.
                string dob = System.DateTime.Parse(datepicker.SelectedDate.ToString()).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                byte[] userpasswordHash, userpasswordSalt;
                // Only the hash and salt are kept; the plain password is not passed to
                // RegisterUser.
                UserRoutines.CreatePasswordHash(passwordbox_password.Password.ToString(), out userpasswordHash, out userpasswordSalt);

                RegistryRoutines.RegisterUser(email, prefix, first_name, last_name, title, organization, dob, userpasswordHash, userpasswordSalt);

                MessageBox.Show(this, "Registration Successful", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            else
            {
                MessageBox.Show(this, result, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter anywhere in the window submits the form.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Register(sender, e);
            }
        }

        /// <summary>
        /// CanRegister reads only the password boxes, so text typed while passwords are shown must
        /// be copied back into them.
        /// </summary>
        private void textbox_password_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            passwordbox_password.Password = textbox_password.Text;
        }

        private void passwordbox_password_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            textbox_password.Text = passwordbox_password.Password;
        }

        private void textbox_confirm_password_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            passwordbox_confirm_password.Password = textbox_confirm_password.Text;
        }

        private void passwordbox_confirm_password_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            textbox_confirm_password.Text = passwordbox_confirm_password.Password;
        }

        /// <summary>
        /// Swaps the password boxes for the plain text boxes; the sync handlers ensure both already
        /// hold the same text.
        /// </summary>
        private void ShowPassword(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            passwordbox_password.Visibility = Visibility.Collapsed;
            passwordbox_confirm_password.Visibility = Visibility.Collapsed;
            fontawesome_show_password.Visibility = Visibility.Collapsed;
            fontawesome_hide_password.Visibility = Visibility.Visible;
            textbox_password.Visibility = Visibility.Visible;
            textbox_confirm_password.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reverses ShowPassword, restoring the masked boxes and the show icon.
        /// </summary>
        private void HidePassword(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            passwordbox_password.Visibility = Visibility.Visible;
            passwordbox_confirm_password.Visibility = Visibility.Visible;
            fontawesome_show_password.Visibility = Visibility.Visible;
            fontawesome_hide_password.Visibility = Visibility.Collapsed;
            textbox_password.Visibility = Visibility.Collapsed;
            textbox_confirm_password.Visibility = Visibility.Collapsed;
        }
    }
}
