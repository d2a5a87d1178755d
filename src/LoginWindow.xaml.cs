/*
 * Signs a user in by checking an email and password against user records read through
 * RegistryRoutines. On success it saves the email to settings and sets StaticRoutines._user. It
 * then makes a new MainWindow the application's main window and closes itself. The password is
 * kept in both a masked box and a plain text box, synced on every key release, and icon clicks
 * switch which one is visible. Pressing Enter in any of these fields runs the same login.
 */
using System;
using System.Windows;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Windows.Input;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void Button_Register(object sender, RoutedEventArgs e)
        {
            RegisterWindow registerWindow = new RegisterWindow();
            // The login window is hidden while the modal registration window is open and shown
            // again when it closes.
            this.Hide();
            registerWindow.ShowDialog();
            this.Show();
        }

        private void Button_Login(object sender, RoutedEventArgs e)
        {
            Login();
        }

        private void Login()
        {
            // The entered email is lowercased before lookup, so the letter case typed does not
            // matter.
            if (RegistryRoutines.UserExists(textbox_email.Text.ToLower()))
            {
                User registrant = RegistryRoutines.GetUserDetails(new User() { UserEmail = textbox_email.Text.ToLower() });

                // The stored hash and salt are Base64 strings and are decoded before they are
                // checked.
                if (VerifyPasswordHash(passwordbox_password.Password.ToString(), Convert.FromBase64String(registrant.UserPasswordHash), Convert.FromBase64String(registrant.UserPasswordSalt)))
                {
                    Properties.Settings.Default.userEmail = registrant.UserEmail;
                    Properties.Settings.Default.Save();
                    StaticRoutines._user = registrant;
                    MainWindow mainWindow = new MainWindow();
                    // The new window becomes the application's main window before this one closes.
                    Application.Current.MainWindow = mainWindow;
                    mainWindow.Show();
                    this.Close();
                }
                else
                {
                    // The password fields are disabled while the modal error box is shown and
                    // enabled again once it is dismissed.
                    textbox_password.IsEnabled = false;
                    passwordbox_password.IsEnabled = false;
                    MessageBox.Show(this, "Incorrect password", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    textbox_password.IsEnabled = true;
                    passwordbox_password.IsEnabled = true;
                }
            }
            else
            {
                textbox_email.IsEnabled = false;
                MessageBox.Show(this, "Email does not exist", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                textbox_email.IsEnabled = true;
            }
        }

        private void Button_ResetPassword(object sender, RoutedEventArgs e)
        {
            ResetPasswordWindow resetPasswordWindow = new ResetPasswordWindow();
            resetPasswordWindow.ShowDialog();
        }

        private bool VerifyPasswordHash(string password, byte[] passwordHash, byte[] passwordSalt)
        {
            // The salt is the HMAC-SHA512 key, and the UTF-8 bytes of the password are hashed with
            // it.
            using (var hmac = new HMACSHA512(passwordSalt))
            {
                var computedHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(password));
                // SequenceEqual matches only when both arrays have the same length and the same
                // bytes.
                return computedHash.SequenceEqual(passwordHash);
            }
        }

        private void textbox_email_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login();
            }
        }

        private void textbox_password_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login();
            }
            else
            {
                // Each key release other than Enter copies the text across, so both password
                // controls hold the same value whichever one is visible.
                passwordbox_password.Password = textbox_password.Text;
            }
        }

        private void passwordbox_password_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login();
            }
            else
            {
                textbox_password.Text = passwordbox_password.Password;
            }
        }

        private void ShowPassword(object sender, MouseButtonEventArgs e)
        {
            // Showing the password swaps the masked box for the plain text box and swaps the eye
            // icons.
            passwordbox_password.Visibility = Visibility.Hidden;
            fontawesome_show_password.Visibility = Visibility.Hidden;
            fontawesome_hide_password.Visibility = Visibility.Visible;
            textbox_password.Visibility = Visibility.Visible;
        }
        private void HidePassword(object sender, MouseButtonEventArgs e)
        {
            passwordbox_password.Visibility = Visibility.Visible;
            fontawesome_show_password.Visibility = Visibility.Visible;
            fontawesome_hide_password.Visibility = Visibility.Hidden;
            textbox_password.Visibility = Visibility.Hidden;
        }
    }
}
