/*
 * Shows the signed-in user's profile, which is held in StaticRoutines._user, and lets the user
 * edit it one field at a time. Each editable field has a trio of edit, check and close icons.
 * EditField unlocks a textbox, or swaps a read-only textbox for a combobox or date picker.
 * ConfirmField runs CanUpdate over the whole form, then writes the field into the shared user
 * object and passes all six profile values to RegistryRoutines.UpdateUser. CancelField puts the
 * read-only display back. Date of birth moves between the user object, the textbox and the picker
 * as a dd/MM/yyyy string.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FontAwesome.WPF;

namespace PELSARA.EncryptionTool {
    public partial class AccountWindow : Window {
        /// <summary>
        /// Sizes the window from the main window's saved settings, not from settings of its own,
        /// and hooks Loaded so the controls are filled from the user object once the window loads.
        /// </summary>
        public AccountWindow() {
            InitializeComponent();
            this.Loaded += AccountWindow_Loaded;
            //Set the window height and width to whatever the old values of the width and height were.
            if( Properties.Settings.Default.mainWindowMaximized == false ) {
                // A saved height below the 700 minimum is raised to it, so a saved 650 gives 700
                // while a saved 900 stays 900. Width follows the same rule with an 800 minimum.
                if( Properties.Settings.Default.mainWindowHeight < 700 ) {
                    this.Height = 700;
                } else {
                    this.Height = Properties.Settings.Default.mainWindowHeight;
                }
                if( Properties.Settings.Default.mainWindowWidth < 800 ) {
                    this.Width = 800;
                } else {
                    this.Width = Properties.Settings.Default.mainWindowWidth;
                }
            } else {
                // When the main window was saved maximized, the saved height and width are not
                // used at all.
                this.WindowState = WindowState.Maximized;
            }
        }

        #region Interface

        /// <summary>
        /// The email is displayed here but no handler in this window edits or confirms it. The
        /// picker is seeded by parsing the textbox, so the stored birth date must be two-digit day,
        /// two-digit month and four-digit year separated by slashes, or ParseExact throws a
        /// FormatException when the window loads.
        /// </summary>
        private void AccountWindow_Loaded( object sender , RoutedEventArgs e ) {
            //Set all values in the textfields and datepicker.
            this.textbox_email.Text = StaticRoutines._user.UserEmail;
            this.textbox_prefix.Text = StaticRoutines._user.UserPrefix;
            this.textbox_first_name.Text = StaticRoutines._user.UserFirstName;
            this.textbox_last_name.Text = StaticRoutines._user.UserLastName;
            this.textbox_title.Text = StaticRoutines._user.UserTitle;
            this.textbox_organization.Text = StaticRoutines._user.UserOrganization;
            this.textbox_date_of_birth.Text = StaticRoutines._user.UserDateOfBirth;

            //Set the values of the comboxbox.
            this.combobox_select_prefix.SelectedValue = StaticRoutines._user.UserPrefix;

            //Set the value of the datepicker/
            this.datepicker.SelectedDate = DateTime.ParseExact(this.textbox_date_of_birth.Text , "dd/MM/yyyy" , CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens the licenses window modally and owned by this one, so ShowDialog blocks here until
        /// it is closed.
        /// </summary>
        private void Button_Click( object sender , RoutedEventArgs e ) {
            LicensesWindow f = new LicensesWindow() { Owner = this };
            f.ShowDialog();
        }

        private void Button_Click_Close_Window( object sender , RoutedEventArgs e ) {
            this.Close();
        }

        /// <summary>
        /// Shared by every edit icon, and it tells them apart only by the control's Name string, so
        /// an icon renamed in XAML no longer matches any branch. A sender that is not a FontAwesome
        /// icon is ignored. Opening a field hides its edit icon and shows its check and close
        /// icons.
        /// </summary>
        private void EditField( object sender , MouseButtonEventArgs e ) {
            //Convert the sender to the type we're expecting.
            if( sender is FontAwesome.WPF.FontAwesome f ) {
                //Exact identify of the sender
                if( f.Name == "fontawesome_prefix_edit" ) {
                    //Switch the visiblity.
                    this.combobox_select_prefix.SelectedValue = this.textbox_prefix.Text;
                    // The combobox is resynced from the textbox before it is shown, which drops
                    // any selection left behind by an earlier cancelled edit.
                    this.combobox_select_prefix.Visibility = Visibility.Visible;
                    this.textbox_prefix.Visibility = Visibility.Hidden;
                    this.fontawesome_prefix_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_prefix_check.Visibility = Visibility.Visible;
                    this.fontawesome_prefix_close.Visibility = Visibility.Visible;
                }
                // The prefix test is a separate if and the remaining fields form one else-if
                // chain, but the names are distinct, so at most one branch runs.
                if( f.Name == "fontawesome_firstname_edit" ) {
                    //Enable change of text.
                    this.textbox_first_name.IsEnabled = true;
                    // Focus is set after enabling, because a disabled WPF control cannot take
                    // keyboard focus.
                    this.textbox_first_name.Focus();
                    //Switch the visiblity of all the elements.
                    this.fontawesome_firstname_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_firstname_check.Visibility = Visibility.Visible;
                    this.fontawesome_firstname_close.Visibility = Visibility.Visible;
                } else if( f.Name == "fontawesome_lastname_edit" ) {
                    this.textbox_last_name.IsEnabled = true;
                    this.textbox_last_name.Focus();
                    this.fontawesome_lastname_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_lastname_check.Visibility = Visibility.Visible;
                    this.fontawesome_lastname_close.Visibility = Visibility.Visible;
                } else if( f.Name == "fontawesome_title_edit" ) {
                    this.textbox_title.IsEnabled = true;
                    this.textbox_title.Focus();
                    this.fontawesome_title_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_title_check.Visibility = Visibility.Visible;
                    this.fontawesome_title_close.Visibility = Visibility.Visible;
                } else if( f.Name == "fontawesome_organization_edit" ) {
                    this.textbox_organization.IsEnabled = true;
                    this.textbox_organization.Focus();
                    this.fontawesome_organization_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_organization_check.Visibility = Visibility.Visible;
                    this.fontawesome_organization_close.Visibility = Visibility.Visible;
                } else if( f.Name == "fontawesome_dob_edit" ) {
                    // The picker is reloaded from the textbox on every edit, so a date left in it
                    // by a cancelled edit is discarded.
                    this.datepicker.SelectedDate = DateTime.ParseExact(this.textbox_date_of_birth.Text , "dd/MM/yyyy" , CultureInfo.InvariantCulture);
                    this.textbox_date_of_birth.Visibility = Visibility.Hidden;
                    this.datepicker.Visibility = Visibility.Visible;
                    this.fontawesome_dob_edit.Visibility = Visibility.Hidden;
                    this.fontawesome_dob_check.Visibility = Visibility.Visible;
                    this.fontawesome_dob_close.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Checks if the fields are available to update.
        /// </summary>
        public string CanUpdate() {
            // Validates the entire form, not only the field being confirmed. It returns the
            // message for the first failing check, in the order prefix, first name, last name,
            // date of birth, title, organization, or an empty string when every check passes.
            ComboBoxItem selected = this.combobox_select_prefix.SelectedItem as ComboBoxItem;
            string result = string.Empty;
            // The picker's nullable date is turned into a plain DateTime by round-tripping it
            // through its string form.
            DateTime datepicked = DateTime.Parse(this.datepicker.SelectedDate.ToString());
            //Validate text 
            if( selected.Content.ToString() == $"Prefix" ) {
                // The placeholder item whose content is "Prefix" counts as no prefix chosen.
                result = "Please select a prefix";
            } else if(
                this.textbox_first_name.Text.Trim() == "" ||
                Regex.Match(textbox_first_name.Text , "[^A-Za-z]").Success ||
                this.textbox_first_name.Text.Length < 2 ||
                this.textbox_first_name.Text.Length >= 100
            ) {
                // A name must be 2 to 99 ASCII letters. "ab" passes, while "a" is too short and "a
                // b" or "a-b" fail because the regex finds the non-letter. A whitespace-only value
                // is caught by the Trim test.
                result = "Invalid First Name";
            } else if(
                this.textbox_last_name.Text.Trim() == "" ||
                Regex.Match(textbox_last_name.Text , "[^A-Za-z]").Success ||
                this.textbox_last_name.Text.Length < 2 ||
                this.textbox_last_name.Text.Length >= 100
            ) {
                // Last name follows exactly the same rules as first name.
                result = "Invalid Last Name";
            } else if( ( DateTime.Now.Year - datepicked.Year ) < 10 ) {
                // Only calendar years are compared. A birth year nine years before the current
                // year gives 9 and fails, while one ten years back gives 10 and passes whatever
                // the month.
                result = "Invalid Date of Birth";
            } else if(
                Regex.Match(this.textbox_title.Text , "[^A-Za-z ]").Success ||
                this.textbox_title.Text.Length >= 100
            ) {
                // Title is optional, so an empty title passes. Otherwise it may hold only ASCII
                // letters and spaces and must be under 100 characters.
                result = "Invalid Title/Role";
            } else if( this.textbox_organization.Text.Length >= 100 ) {
                // Organization allows any characters, including an empty value, up to 99
                // characters.
                result = "Invalid Organization Name";
            }
            // Callers compare the result with string.Empty to decide whether to commit.
            return result;
        }

        /// <summary>
        /// Commits a field only when CanUpdate returns an empty string. Otherwise it shows the
        /// message and leaves the field open in edit mode. After any successful confirm, all six
        /// values in the user object (the email is not one of them) are passed to
        /// RegistryRoutines.UpdateUser, including fields that did not change.
        /// </summary>
        private void ConfirmField( object sender , MouseButtonEventArgs e ) {
            //Convert the sender to the type we're expecting.
            if( sender is FontAwesome.WPF.FontAwesome f ) {
                string canUpdate = this.CanUpdate();
                if( canUpdate == string.Empty ) {
                    //Exact identify of the sender
                    if( f.Name == "fontawesome_prefix_check" ) {
                        ComboBoxItem selected = this.combobox_select_prefix.SelectedItem as ComboBoxItem;
                        // The prefix comes from the selected item's content, which CanUpdate has
                        // already checked is not the placeholder.
                        StaticRoutines._user.UserPrefix = selected.Content.ToString();
                        this.textbox_prefix.Text = selected.Content.ToString();
                        //Switch the visiblity.
                        this.combobox_select_prefix.Visibility = Visibility.Hidden;
                        this.textbox_prefix.Visibility = Visibility.Visible;
                        this.fontawesome_prefix_edit.Visibility = Visibility.Visible;
                        this.fontawesome_prefix_check.Visibility = Visibility.Hidden;
                        this.fontawesome_prefix_close.Visibility = Visibility.Hidden;
                    }
                    if( f.Name == "fontawesome_firstname_check" ) {
                        // The shared user object is updated first, so the registry call at the end
                        // picks up the new value together with the others.
                        StaticRoutines._user.UserFirstName = this.textbox_first_name.Text;
                        this.textbox_first_name.IsEnabled = false;
                        this.fontawesome_firstname_edit.Visibility = Visibility.Visible;
                        this.fontawesome_firstname_check.Visibility = Visibility.Hidden;
                        this.fontawesome_firstname_close.Visibility = Visibility.Hidden;
                    } else if( f.Name == "fontawesome_lastname_check" ) {
                        StaticRoutines._user.UserLastName = this.textbox_last_name.Text;
                        this.textbox_last_name.IsEnabled = false;
                        this.fontawesome_lastname_edit.Visibility = Visibility.Visible;
                        this.fontawesome_lastname_check.Visibility = Visibility.Hidden;
                        this.fontawesome_lastname_close.Visibility = Visibility.Hidden;
                    } else if( f.Name == "fontawesome_title_check" ) {
                        StaticRoutines._user.UserTitle = this.textbox_title.Text;
                        this.textbox_title.IsEnabled = false;
                        this.fontawesome_title_edit.Visibility = Visibility.Visible;
                        this.fontawesome_title_check.Visibility = Visibility.Hidden;
                        this.fontawesome_title_close.Visibility = Visibility.Hidden;
                    } else if( f.Name == "fontawesome_organization_check" ) {
                        StaticRoutines._user.UserOrganization = this.textbox_organization.Text;
                        this.textbox_organization.IsEnabled = false;
                        this.fontawesome_organization_edit.Visibility = Visibility.Visible;
                        this.fontawesome_organization_check.Visibility = Visibility.Hidden;
                        this.fontawesome_organization_close.Visibility = Visibility.Hidden;
                    } else if( f.Name == "fontawesome_dob_check" ) {
                        // The date is reformatted as invariant dd/MM/yyyy, so the ParseExact calls
                        // in the Loaded handler and EditField can read it back.
                        string date = DateTime.Parse(this.datepicker.SelectedDate.ToString()).ToString("dd/MM/yyyy" , CultureInfo.InvariantCulture);
                        StaticRoutines._user.UserDateOfBirth = date;
                        this.textbox_date_of_birth.Text = date;
                        this.datepicker.Visibility = Visibility.Hidden;
                        this.textbox_date_of_birth.Visibility = Visibility.Visible;
                        this.fontawesome_dob_edit.Visibility = Visibility.Visible;
                        this.fontawesome_dob_check.Visibility = Visibility.Hidden;
                        this.fontawesome_dob_close.Visibility = Visibility.Hidden;
                    }
                    //Update the registry after the switch is complete.
                    RegistryRoutines.UpdateUser(
                        StaticRoutines._user.UserPrefix ,
                        StaticRoutines._user.UserFirstName ,
                        StaticRoutines._user.UserLastName ,
                        StaticRoutines._user.UserTitle ,
                        StaticRoutines._user.UserOrganization ,
                        StaticRoutines._user.UserDateOfBirth
                    );
                } else {
                    // Shows the exact CanUpdate message, owned by this window.
                    MessageBox.Show(this , canUpdate , "Error" , MessageBoxButton.OK , MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Leaves edit mode without saving. Text fields are reset from the user object, which holds
        /// the last confirmed value, and are locked again.
        /// </summary>
        private void CancelField( object sender , MouseButtonEventArgs e ) {
            //Convert the sender to the type we're expecting.
            if( sender is FontAwesome.WPF.FontAwesome f ) {
                //Exact identify of the sender
                if( f.Name == "fontawesome_prefix_close" ) {
                    //Switch the visiblity.
                    this.combobox_select_prefix.Visibility = Visibility.Hidden;
                    // Prefix and date of birth only switch visibility back, so the edited combobox
                    // or picker value stays hidden until EditField resyncs it from the textbox.
                    this.textbox_prefix.Visibility = Visibility.Visible;
                    this.fontawesome_prefix_edit.Visibility = Visibility.Visible;
                    this.fontawesome_prefix_check.Visibility = Visibility.Hidden;
                    this.fontawesome_prefix_close.Visibility = Visibility.Hidden;
                }
                if( f.Name == "fontawesome_firstname_close" ) {
                    // Resetting the text matters because the textbox stays visible while disabled,
                    // and an unconfirmed edit would otherwise remain on screen.
                    this.textbox_first_name.Text = StaticRoutines._user.UserFirstName;
                    this.textbox_first_name.IsEnabled = false;
                    this.fontawesome_firstname_edit.Visibility = Visibility.Visible;
                    this.fontawesome_firstname_check.Visibility = Visibility.Hidden;
                    this.fontawesome_firstname_close.Visibility = Visibility.Hidden;
                } else if( f.Name == "fontawesome_lastname_close" ) {
                    this.textbox_last_name.Text = StaticRoutines._user.UserLastName;
                    this.textbox_last_name.IsEnabled = false;
                    this.fontawesome_lastname_edit.Visibility = Visibility.Visible;
                    this.fontawesome_lastname_check.Visibility = Visibility.Hidden;
                    this.fontawesome_lastname_close.Visibility = Visibility.Hidden;
                } else if( f.Name == "fontawesome_title_close" ) {
                    this.textbox_title.Text = StaticRoutines._user.UserTitle;
                    this.textbox_title.IsEnabled = false;
                    this.fontawesome_title_edit.Visibility = Visibility.Visible;
                    this.fontawesome_title_check.Visibility = Visibility.Hidden;
                    this.fontawesome_title_close.Visibility = Visibility.Hidden;
                } else if( f.Name == "fontawesome_organization_close" ) {
                    this.textbox_organization.Text = StaticRoutines._user.UserOrganization;
                    this.textbox_organization.IsEnabled = false;
                    this.fontawesome_organization_edit.Visibility = Visibility.Visible;
                    this.fontawesome_organization_check.Visibility = Visibility.Hidden;
                    this.fontawesome_organization_close.Visibility = Visibility.Hidden;
                } else if( f.Name == "fontawesome_dob_close" ) {
                    // The textbox was never changed during a date edit, so showing it again shows
                    // the last confirmed date.
                    this.datepicker.Visibility = Visibility.Hidden;
                    this.textbox_date_of_birth.Visibility = Visibility.Visible;
                    this.fontawesome_dob_edit.Visibility = Visibility.Visible;
                    this.fontawesome_dob_check.Visibility = Visibility.Hidden;
                    this.fontawesome_dob_close.Visibility = Visibility.Hidden;
                }
            }
        }
        #endregion
    }
}
