/*
 * Drives the main window of a tool that encrypts a source folder tree into a destination folder
 * through a routine library loaded for the selected license, and keeps user choices in application
 * settings. Encrypt scans the source tree into StaticRoutines lists and runs a validation chain
 * that depends on the library version. Preparation then maps every file to an ETFile that marks it
 * for encryption or a plain copy, and StartEncryption runs on a worker task. The worker hashes the
 * originals, encrypts or copies each file, then hashes the outputs, reaching controls only through
 * Dispatcher.Invoke. Pause and cancel use static flags and a cancellation token source that the
 * buttons set and the worker polls between files, and SetProgressBarLabelAndValue detects
 * completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Shared job log for the current run. Every change to it is mirrored to the application
        /// logger by JobLogList_CollectionChanged. Preparation and ResetLayout clear it, and the
        /// worker task adds entries from its own thread.
        /// </summary>
        public static ObservableCollection<JobLog> jobLogList = new ObservableCollection<JobLog>();

        /// <summary>
        /// Static handles to the byte progress controls and the pause, resume and cancel buttons.
        /// The constructor points them at this window's XAML controls, so the standalone instances
        /// created here are only placeholders until a window is built.
        /// </summary>
        public static System.Windows.Controls.ProgressBar progressBarBytes = new System.Windows.Controls.ProgressBar();
        public static System.Windows.Controls.TextBlock textBlockBytes = new System.Windows.Controls.TextBlock();
        public static System.Windows.Controls.Button pauseButton = new System.Windows.Controls.Button();
        public static System.Windows.Controls.Button resumeButton = new System.Windows.Controls.Button();
        public static System.Windows.Controls.Button cancelButton = new System.Windows.Controls.Button();
        /// <summary>
        /// Starts with an empty library path. Device selection and every Encrypt call replace it
        /// with appData\&lt;licenseId&gt;.dll, and Preparation and ResetLayout make it the
        /// DataContext of the byte progress bar and its label, which read its progress values.
        /// </summary>
        public static DllRoutines _dllRoutines = new DllRoutines(string.Empty);

        /// <summary>
        /// Out targets of GetDiskFreeSpaceEx. Only freeBytes, the third value (the volume's total
        /// free bytes), is compared against the source size.
        /// </summary>
        long freeBytesForUser, totalBytes, freeBytes;
        /// <summary>
        /// Progress labels. _calculatingEMD5Label also serves as the key
        /// SetProgressBarLabelAndValue matches to detect that the whole run has finished, so it
        /// must stay the label used by CalculateEncryptedMD5Checksum.
        /// </summary>
        string _encryptingLabel = "Encrypting";
        string _copyingLabel = "Copying";
        string _calculatingOMD5Label = "Calculating Original MD5 Checksum...";
        string _calculatingEMD5Label = "Calculating Encrypted MD5 Checksum...";
        /// <summary>
        /// Set only by SignOut. It makes MainWindow_Closing open the login window instead of
        /// shutting the application down.
        /// </summary>
        bool signOut = false;

        internal static class Win32
        {

            /// <summary>
            /// Win32 call that fills the free-space values for the volume holding the given path.
            /// It returns false on failure, and the validation chains then skip both the space
            /// check and the size warning.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
            internal static extern bool GetDiskFreeSpaceEx(string drive, out long freeBytesForUser, out long totalBytes, out long freeBytes);

        }

        /// <summary>
        /// Restores the saved window size or maximized state, wires load-time handlers that restore
        /// saved choices, and loads the saved paths.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // A restored size is never smaller than 800 wide by 700 high. For example, a saved
            // height of 500 becomes 700, while a saved height of 900 is kept.
            if (!Properties.Settings.Default.mainWindowMaximized)
            {
                if (Properties.Settings.Default.mainWindowHeight < 700)
                    this.Height = 700;
                else
                    this.Height = Properties.Settings.Default.mainWindowHeight;

                if (Properties.Settings.Default.mainWindowWidth < 800)
                    this.Width = 800;
                else
                    this.Width = Properties.Settings.Default.mainWindowWidth;
            }
            else
                WindowState = System.Windows.WindowState.Maximized;

            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;

            KeyDown += MainWindow_KeyDown;
            // The radio buttons restore their saved state in their own Loaded handlers, which run
            // once each control exists. Within each pair only the handler whose condition matches
            // the saved bool sets IsChecked.
            radiobutton_structured.Loaded += Radiobutton_structured_Loaded;
            radiobutton_not_structured.Loaded += Radiobutton_not_structured_Loaded;

            radiobutton_timestamp_dynamic.Loaded += Radiobutton_timestamp_dynamic_Loaded;
            radiobutton_timestamp_fixed.Loaded += Radiobutton_timestamp_fixed_Loaded;

            stackpanel_envision_settings_2.Loaded += Stackpanel_envision_settings_2_Loaded;
            jobLogList.CollectionChanged += JobLogList_CollectionChanged;

            textbox_source_path.Text = Properties.Settings.Default.sourcePath;
            textbox_destination_path.Text = Properties.Settings.Default.destinationPath;

            // Rebinds the static handles to the real controls so the worker task, through the
            // dispatcher, updates what the user sees.
            progressBarBytes = progressbar_loading_bytes;
            textBlockBytes = textblock_loading_bytes;

            pauseButton = button_pause;
            resumeButton = button_resume;
            cancelButton = button_cancel;
        }

        /// <summary>
        /// Checks the dynamic timestamp option when the saved timestampdynamic setting is true.
        /// Radiobutton_timestamp_fixed_Loaded covers the false case.
        /// </summary>
        private void Radiobutton_timestamp_dynamic_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if (Properties.Settings.Default.timestampdynamic && r != null)
            {
                r.IsChecked = true;
            }
        }

        private void Radiobutton_timestamp_fixed_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if (!Properties.Settings.Default.timestampdynamic && r != null)
            {
                r.IsChecked = true;
            }
        }

        /// <summary>
        /// Clears the cached license list and its version in settings and saves them.
        /// </summary>
        private void ResetAppData()
        {
            Properties.Settings.Default.licensesListVersion = 0;
            Properties.Settings.Default.licensesList = string.Empty;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Enter dismisses the notification overlay and re-enables the main panel, the same as its
        /// OK button.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                grid_notification.Visibility = Visibility.Collapsed;
                stackpanel_main.IsEnabled = true;
            }
        }

        private void Radiobutton_structured_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if (Properties.Settings.Default.structured && r != null)
            {
                r.IsChecked = true;
            }
        }

        private void Radiobutton_not_structured_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if (!Properties.Settings.Default.structured && r != null)
            {
                r.IsChecked = true;
            }
        }

        private void Stackpanel_envision_settings_2_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// While no run is in progress, closing shuts down the whole application. During a run the
        /// close is cancelled and the user is told to cancel first. After SignOut the window closes
        /// and a login window becomes the application's main window instead.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!signOut)
            {
                if (!StaticRoutines._encrypting)
                    Application.Current.Shutdown();
                else
                {
                    e.Cancel = true;
                    ShowNotification("Encryption is in progress, please cancel encryption process before closing", "Error");
                }
            }
            else
            {
                LoginWindow l = new LoginWindow();
                // Main window is switched before Show so the application keeps a main window once
                // this one has closed.
                Application.Current.MainWindow = l;
                l.Show();
            }
        }

        /// <summary>
        /// Loads subscriptions, binds the license list to the device combo box, shows whether the
        /// saved paths exist, and restores the last device selection and the exclusion list.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = "Bluefield Works - Encryption Tool " + StaticRoutines._softwareVersion;
            this.Background = new SolidColorBrush(Colors.LightGreen);

            // Subscriptions are read before CheckSubscriptions runs and before _licenseList is
            // bound, so the combo box shows the checked statuses.
            RegistryRoutines.GetSubscriptions();

            StaticRoutines.CheckSubscriptions();
            
            combobox_select_device.ItemsSource = StaticRoutines._licenseList;

            // Each path gets a pair of icons, and exactly one of them is shown, depending on
            // whether the directory exists.
            if (!Directory.Exists(textbox_source_path.Text))
            {
                fontawesome_source_path_not_exists.Visibility = Visibility.Visible;
                fontawesome_source_path_exists.Visibility = Visibility.Hidden;
            }
            else if (Directory.Exists(textbox_source_path.Text))
            {
                fontawesome_source_path_not_exists.Visibility = Visibility.Hidden;
                fontawesome_source_path_exists.Visibility = Visibility.Visible;
            }

            if (!Directory.Exists(textbox_destination_path.Text))
            {
                fontawesome_destination_path_not_exists.Visibility = Visibility.Visible;
                fontawesome_destination_path_exists.Visibility = Visibility.Hidden;
            }
            else if (Directory.Exists(textbox_destination_path.Text))
            {
                fontawesome_destination_path_not_exists.Visibility = Visibility.Hidden;
                fontawesome_destination_path_exists.Visibility = Visibility.Visible;
            }

            combobox_select_device.SelectedIndex = Properties.Settings.Default.lastSelectedLicenseIndex;
            // The selection handler runs directly, with null event args, so the device fields, the
            // library and the panels are set up from the restored index whether or not a change
            // event fired.
            combobox_select_device_SelectionChanged(combobox_select_device, null!);

            textbox_exclude.Text = Properties.Settings.Default.excludeExtensions.ToString();
        }

        /// <summary>
        /// Lets the user pick the source folder with a folder browser seeded with the saved path,
        /// then saves the choice and updates the existence icons.
        /// </summary>
        private void SourcePath_Click(object sender, RoutedEventArgs e)
        {
            ResetLayout();

            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (Properties.Settings.Default.sourcePath != "")
            {
                dialog.SelectedPath = Properties.Settings.Default.sourcePath;
                dialog.InitialDirectory = Properties.Settings.Default.sourcePath;
            }
            // The dialog result is not checked. On cancel SelectedPath keeps the preset saved
            // path, so the same path is stored again, and with no saved path it stays empty and
            // nothing changes.
            dialog.ShowDialog();

            if (dialog.SelectedPath.Trim() != "")
            {
                textbox_source_path.Text = dialog.SelectedPath;
                Properties.Settings.Default.sourcePath = dialog.SelectedPath;
                Properties.Settings.Default.Save();
                if (Directory.Exists(textbox_source_path.Text))
                {
                    fontawesome_source_path_not_exists.Visibility = Visibility.Hidden;
                    fontawesome_source_path_exists.Visibility = Visibility.Visible;
                }
                else
                {
                    fontawesome_source_path_not_exists.Visibility = Visibility.Visible;
                    fontawesome_source_path_exists.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Same flow as SourcePath_Click, for the destination folder.
        /// </summary>
        private void DestinationPath_Click(object sender, RoutedEventArgs e)
        {
            ResetLayout();

            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (Properties.Settings.Default.destinationPath != "")
            {
                dialog.SelectedPath = Properties.Settings.Default.destinationPath;
                dialog.InitialDirectory = Properties.Settings.Default.destinationPath;
            }
            dialog.ShowDialog();

            if (dialog.SelectedPath.Trim() != "")
            {
                textbox_destination_path.Text = dialog.SelectedPath;
                Properties.Settings.Default.destinationPath = dialog.SelectedPath;
                Properties.Settings.Default.Save();
                if (Directory.Exists(textbox_destination_path.Text))
                {
                    fontawesome_destination_path_not_exists.Visibility = Visibility.Hidden;
                    fontawesome_destination_path_exists.Visibility = Visibility.Visible;
                }
                else
                {
                    fontawesome_destination_path_not_exists.Visibility = Visibility.Visible;
                    fontawesome_destination_path_exists.Visibility = Visibility.Hidden;
                }
            }
        }

        #region Encryption

        /// <summary>
        /// Starts a run on the UI thread. It scans the source, validates, and when validation
        /// returns an empty string it prepares the state and hands the work to StartEncryption on a
        /// worker task.
        /// </summary>
        private void Encrypt(object sender, RoutedEventArgs e)
        {
            ResetLayout();
            // Builds a fresh library wrapper for the selected license, so the checks and the run
            // use the library file currently on disk.
            _dllRoutines = new DllRoutines(StaticRoutines._appData + @"\" + StaticRoutines._selectedLicenseId + ".dll");
            StaticRoutines._error = false;

            // Clears the red or yellow-green foreground left on the bars by an earlier run that
            // failed or was cancelled.
            progressbar_loading.ClearValue(ForegroundProperty);
            progressbar_loading_bytes.ClearValue(ForegroundProperty);

            DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(textbox_source_path.Text);
            
            // The list is filled here, before validation, because both chains reject a source with
            // no files. It is filled again on every click, so files from an earlier scan do not
            // carry over.
            StaticRoutines._allOriginalFiles.Clear();
            
            string result = "false";
            try
            {
                // Scan errors, such as a directory that cannot be read, abort the click. The
                // buttons are restored and the message is shown.
                GetAllFiles(sourceDirectoryInfo);
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                StaticRoutines._encrypting = false;
                button_encrypt.Visibility = Visibility.Visible;
                button_pause.Visibility = Visibility.Hidden;
                button_resume.Visibility = Visibility.Hidden;
                button_pause.Visibility = Visibility.Hidden;
                progressBarBytes.IsIndeterminate = false;
                ShowNotification(ex.Message, "Error");

                return;
            }


            // Libraries reporting version 7 or higher describe their capabilities, such as device
            // type and document formats, and CanEncryptV2 uses those. Older ones are handled by
            // CanEncrypt, which relies on device names.
            if (_dllRoutines.GetVersion() >= 7)
            {
                result = CanEncryptV2();
            }
            else
            {
                result = CanEncrypt();
            }

            // An empty string means every check passed. Any other value is the message of the
            // first failing check.
            if (result == "")
            {
                try
                {
                    DirectoryInfo destinationDirectoryInfo = new DirectoryInfo(textbox_destination_path.Text);

                    // Preparation must run on the UI thread before the task starts: it reads combo
                    // boxes and radio buttons while mapping files, and it installs the
                    // cancellation token source the worker polls.
                    Preparation();

                    Task.Run(() => StartEncryption(sourceDirectoryInfo, destinationDirectoryInfo));

                }catch(Exception ex) 
                {
                    App.log4Net.Error(ex.ToString());
                    StaticRoutines._encrypting = false;
                    button_encrypt.Visibility = Visibility.Visible;
                    button_pause.Visibility = Visibility.Hidden;
                    button_resume.Visibility = Visibility.Hidden;
                    button_pause.Visibility = Visibility.Hidden;
                    progressBarBytes.IsIndeterminate = false;

                    ShowNotification(ex.Message, "Error");
                }
            }
            else
            {
                ShowNotification(result, "Error");
            }

        }

        /// <summary>
        /// Marks the run as in progress, saves the paths, resets the shared lists and the job log,
        /// maps the scanned files to ETFile entries, replaces the cancellation token source, and
        /// locks the input panel.
        /// </summary>
        private void Preparation()
        {
            StaticRoutines._encrypting = true;

            button_encrypt.Visibility = Visibility.Hidden;
            button_pause.Visibility = Visibility.Visible;

            Properties.Settings.Default.sourcePath = textbox_source_path.Text;
            Properties.Settings.Default.destinationPath = textbox_destination_path.Text;

            Properties.Settings.Default.Save();

            StaticRoutines._allEncryptedFiles.Clear();
            
            StaticRoutines._allETFiles.Clear();
            
            jobLogList.Clear();

            // Mapping reads the device, structure and exclusion controls, so it happens here,
            // before StartEncryption captures its own copies of the control values.
            StaticRoutines._allETFiles = MapFiles(StaticRoutines._allOriginalFiles);

            // The old source is disposed and a new one is created for each run. A cancel from an
            // earlier run therefore does not stop this one.
            StaticRoutines._cancellationTokenSource.Dispose();

            StaticRoutines._cancellationTokenSource = new CancellationTokenSource();

            stackpanel_disable_when_encrypting.IsEnabled = false;

            progressbar_loading_bytes.DataContext = _dllRoutines;
            textblock_loading_bytes.DataContext = _dllRoutines;

            progressBarBytes.IsIndeterminate = false;
        }

        /// <summary>
        /// Validation for libraries of version 7 or higher. It returns "" when the run may start,
        /// or the message for the first failing check, and it may ask the user to confirm a large
        /// source.
        /// </summary>
        private string CanEncryptV2()
        {
            string result = "";

            // The checks run in order and the first match wins: device choice, license status,
            // library file, custom key, paths, containment, file count, document password, folder
            // structure, exclusion list, encrypt-type choice, then space. For containment, both
            // paths are lowercased, given a trailing backslash and have runs of backslashes
            // collapsed. Source C:\Media with destination C:\Media\Out gives "c:\media\out\",
            // which contains "c:\media\", so the run is refused.
            if (StaticRoutines._selectedDevice == "Select" || combobox_select_device.SelectedItem == null)
                result = "Please select a device";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.INCOMPATIBLE).Count() > 0)
                result = "Current software version is incompatible for the selected device. Please update to the latest version";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.INACTIVE).Count() > 0)
                result = "No activated license for selected device";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.EXPIRED).Count() > 0)
                result = "License for the selected device has expired. Please renew";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.REVOKED).Count() > 0)
                result = "License for the selected device has been revoked.";
            else if (!File.Exists(StaticRoutines._appData + @"\" + ((License)combobox_select_device.SelectedItem).LicenseId + ".dll"))
                result = ((License)combobox_select_device.SelectedItem).LicenseName + " dll not found. Please try restarting the software";
            else if (_dllRoutines.IsCorrupt())
                result = "dll file is corrupted. Please restart software and try again";
            else if (radiobutton_custom_key.IsChecked == true && textbox_custom_key.Text.Trim() == "")
                result = "Custom key field is empty";
            else if (radiobutton_custom_key.IsChecked == true && textbox_custom_key.Text.Trim().Length < 8)
                result = "Custom key has to be 8 characters long";
            else if (!Directory.Exists(textbox_source_path.Text))
                result = "Source path does not exist";
            else if (!Directory.Exists(textbox_destination_path.Text))
                result = "Destination path does not exist";
            else if (ReplaceDoubleBackslash(textbox_destination_path.Text.ToLower() + @"\").Contains(ReplaceDoubleBackslash(textbox_source_path.Text.ToLower() + @"\")))
                result = "Source path is in destination path";
            else if (StaticRoutines._allOriginalFiles.Count == 0)
                result = "Selected source path contains no files. Note - System and hidden folders are ignored";
            else if(_dllRoutines.GetDeviceType() == DllRoutines.DeviceType.Videoplayer && _dllRoutines.GetSupportedDocumentFormats().Count >0 && StaticRoutines.DocumentPasswordValid(textbox_pdf_password.Text) != string.Empty && stackpanel_envision_c_pdf_password.Visibility == Visibility.Visible)
                result = StaticRoutines.DocumentPasswordValid(textbox_pdf_password.Text);
            else if(_dllRoutines.GetDeviceType() == DllRoutines.DeviceType.Videoplayer && StructuredCorrectly(textbox_source_path.Text) != string.Empty)
                result = StructuredCorrectly(textbox_source_path.Text);
            else if(textbox_exclude.Text.Trim() != string.Empty && !CanSplit(textbox_exclude.Text))
                result = "Invalid file extension exclude list";
            else if(_dllRoutines.GetDeviceType() == DllRoutines.DeviceType.Videoplayer && combobox_envision_settings_2.SelectedItem == null && radiobutton_not_structured.IsChecked == true)
                result = "Please select what type of files to encrypt from the 'Encrypt' dropdown";
            else if (Win32.GetDiskFreeSpaceEx(textbox_destination_path.Text, out freeBytesForUser, out totalBytes, out freeBytes))
            {
                // Only reached when the disk query succeeds. DirSize stops adding once the running
                // total passes 8.0E9 bytes, so for very large trees the value is a lower bound.
                long sourcePathSize = DirSize(new DirectoryInfo(textbox_source_path.Text));

                if(freeBytes < sourcePathSize)
                    result = "Not enough space";
                else if(sourcePathSize > 4.0E9)
                {
                    // Sources larger than 4.0E9 bytes need a Yes from the user. No turns into the
                    // "Operation aborted." message, and Encrypt shows that message like any other
                    // failed check.
                    MessageBoxResult r = MessageBox.Show(this, "Source path\n" + textbox_source_path.Text + "\nIs " + StaticRoutines.GetSizeString(sourcePathSize) + @". Would you like to proceed?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
             
                    if(r == MessageBoxResult.No)
                        result = "Operation aborted.";
                }
            }

            return result;
        }

        /// <summary>
        /// Validation for libraries below version 7. It has the same order as CanEncryptV2, but
        /// selects device-specific checks by comparing the selected device name with fixed names
        /// instead of asking the library. It also runs the structure check for every device.
        /// </summary>
        private string CanEncrypt()
        {
            string result = "";

            if (StaticRoutines._selectedDevice == "Select" || combobox_select_device.SelectedItem == null)
                result = "Please select a device";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.INCOMPATIBLE).Count() > 0)
                result = "Current software version is incompatible for the selected device. Please update to the latest version";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.INACTIVE).Count() > 0)
                result = "No activated license for selected device";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.EXPIRED).Count() > 0)
                result = "License for the selected device has expired. Please renew";
            else if (StaticRoutines._licenseList.Where(l => l.LicenseName == StaticRoutines._selectedDevice && l.LicenseStatus == Subscription.Status.REVOKED).Count() > 0)
                result = "License for the selected device has been revoked.";
            else if (!File.Exists(StaticRoutines._appData + @"\" + ((License)combobox_select_device.SelectedItem).LicenseId + ".dll"))
                result = ((License)combobox_select_device.SelectedItem).LicenseName + " dll not found. Please try restarting the software";
            else if (_dllRoutines.IsCorrupt())
                result = "dll file is corrupted. Please restart software and try again";
            else if (radiobutton_custom_key.IsChecked == true && textbox_custom_key.Text.Trim() == "")
                result = "Custom key field is empty";
            else if (radiobutton_custom_key.IsChecked == true && textbox_custom_key.Text.Trim().Length < 8)
                result = "Custom key has to be 8 characters long";
            else if (!Directory.Exists(textbox_source_path.Text))
                result = "Source path does not exist";
            else if (!Directory.Exists(textbox_destination_path.Text))
                result = "Destination path does not exist";
            else if (ReplaceDoubleBackslash(textbox_destination_path.Text.ToLower() + @"\").Contains(ReplaceDoubleBackslash(textbox_source_path.Text.ToLower() + @"\")))
                result = "Source path is in destination path";
            else if (StaticRoutines._allOriginalFiles.Count == 0)
                result = "Selected source path contains no files. Note - System and hidden folders are ignored";
            else if (StaticRoutines._selectedDevice == "Leaf 2" && StaticRoutines.DocumentPasswordValid(textbox_pdf_password.Text) != string.Empty && stackpanel_envision_c_pdf_password.Visibility == Visibility.Visible)
                result = StaticRoutines.DocumentPasswordValid(textbox_pdf_password.Text);
            else if (StructuredCorrectly(textbox_source_path.Text) != string.Empty)
                result = StructuredCorrectly(textbox_source_path.Text);
            else if (textbox_exclude.Text.Trim() != string.Empty && !CanSplit(textbox_exclude.Text))
                result = "Invalid file extension exclude list";
            else if (StaticRoutines._selectedDevice.Contains("Envision") && combobox_envision_settings_2.SelectedItem == null && radiobutton_not_structured.IsChecked == true)
                result = "Please select what type of files to encrypt from the 'Encrypt' dropdown";
            else if (Win32.GetDiskFreeSpaceEx(textbox_destination_path.Text, out freeBytesForUser, out totalBytes, out freeBytes))
            {
                long sourcePathSize = DirSize(new DirectoryInfo(textbox_source_path.Text));

                if(freeBytes < sourcePathSize)
                    result = "Not enough space";
                else if(sourcePathSize > 4.0E9)
                {
                    MessageBoxResult r = MessageBox.Show(this, "Source path\n" + textbox_source_path.Text + "\nIs " + StaticRoutines.GetSizeString(sourcePathSize) + @". Would you like to proceed?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                    if(r == MessageBoxResult.No)
                        result = "Operation aborted.";
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a message when the structured option is checked and no top-level subfolder of
        /// the path has a required name, compared case-insensitively. Otherwise it returns an empty
        /// string. For example, a source with only "Music" and "Docs" folders fails, while one with
        /// an "Audio" folder passes.
        /// </summary>
        public string StructuredCorrectly(string path)
        {

            string[] foldersB = { "audio", "video", "image" };
            string[] foldersC = { "audio", "video", "image", "documents" };

            string result = string.Empty;
            DirectoryInfo[] directories = new DirectoryInfo(path).GetDirectories();

            // The structure rule applies only when structured mode is chosen. In unstructured mode
            // the folder names do not matter.
            bool structured = (bool)radiobutton_structured.IsChecked;

            if (structured)
            {
                // Libraries of version 7 or higher decide the folder set by whether they report
                // document formats: with none, audio, video and image are allowed, and with some,
                // documents is allowed as well.
                if(_dllRoutines.GetVersion() >= 7)
                {
                    if(_dllRoutines.GetSupportedDocumentFormats().Count == 0)
                    {
                        if (!directories.Any(d => foldersB.Contains(d.Name.ToLowerInvariant())))
                            result = "Source path needs to contain at least 1 of the following directories - 'Audio', 'Video', 'Image'";
                    }
                    else if(_dllRoutines.GetSupportedDocumentFormats().Count > 0)
                    {
                        if (!directories.Any(d => foldersC.Contains(d.Name.ToLowerInvariant())))
                            result = "Source path needs to contain at least 1 of the following directories - 'Audio', 'Video', 'Image', 'Documents'";
                    }
                }
                else
                {
                    // Older libraries choose the folder set from fixed device names. Any other
                    // device name yields no structure message.
                    if (StaticRoutines._selectedDevice == "Leaf")
                    {
                        if (!directories.Any(d => foldersB.Contains(d.Name.ToLowerInvariant())))
                            result = "Source path needs to contain at least 1 of the following directories - 'Audio', 'Video', 'Image'";
                    }
                    else if (StaticRoutines._selectedDevice == "Leaf 2")
                    {
                        if (!directories.Any(d => foldersC.Contains(d.Name.ToLowerInvariant())))
                            result = "Source path needs to contain at least 1 of the following directories - 'Audio', 'Video', 'Image', 'Documents'";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Recursively adds the files of the directory and all its descendants to
        /// StaticRoutines._allOriginalFiles, skipping excluded directories together with their
        /// whole subtree.
        /// </summary>
        private void GetAllFiles(DirectoryInfo directoryInfo)
        {
            // The root is tested too, so a hidden or system source folder yields no files, and
            // validation then reports an empty source. Only directories are tested for these
            // attributes, so hidden files inside visible folders are still collected.
            if (
                directoryInfo.Name.ToLowerInvariant() != "system" && 
                directoryInfo.Name.ToLowerInvariant() != "system volume information" && 
                !directoryInfo.Attributes.HasFlag(FileAttributes.System) && 
                !directoryInfo.Attributes.HasFlag(FileAttributes.Hidden)
                )
            {
                FileInfo[] files = directoryInfo.GetFiles();
                
                // Existing .md5 files and pwd.cfg are left out. The extension test is
                // case-sensitive, so a file ending in ".MD5" is still collected.
                StaticRoutines._allOriginalFiles.AddRange(files.Where(f => f.Extension != ".md5" && f.Name != "pwd.cfg").ToList());

                DirectoryInfo[] directories = directoryInfo.GetDirectories();
                foreach (DirectoryInfo directory in directories)
                {
                    GetAllFiles(directory);
                }
            }
        }

        /// <summary>
        /// Turns the scanned files into ETFile entries. ETFileIgnore false means StartEncryption
        /// encrypts the file, and true means it is copied unchanged.
        /// </summary>
        private List<ETFile> MapFiles(List<FileInfo> fileInfos)
        {
            List<ETFile> results = new List<ETFile>();

            // Whitespace and dots are stripped from the license name, so "A B.C" becomes "ABC".
            // This compact form is compared below and passed to the library's Encrypt by
            // StartEncryption.
            string licenseName = Regex.Replace(((License)combobox_select_device.SelectedItem).LicenseName, @"[\s.]", "", RegexOptions.None);
            bool structured = (bool)radiobutton_structured.IsChecked;
            
            // Version 7 or higher libraries say themselves whether they support the folder
            // structure options. For libraries that do not, and for older non-series devices, only
            // supported audio formats are encrypted.
            if (_dllRoutines.GetVersion() >= 7)
            {
                if (_dllRoutines.GetStructureSupported())
                {
                    if (structured)
                        results = MapFilesStructured(fileInfos);
                    else
                    {
                        string choice = ((ComboBoxItem)combobox_envision_settings_2.SelectedItem).Content.ToString();
                        results = MapFilesNotStructured(fileInfos, choice);
                    }
                }
                else
                {
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        // A file whose name already contains one of the encrypted suffixes
                        // followed by its extension counts as already encrypted. It is copied
                        // rather than encrypted again.
                        bool isEncrypted = fileInfo.Name.Contains(StaticRoutines._coAbbr + fileInfo.Extension) || fileInfo.Name.Contains(StaticRoutines._encryptedOther + fileInfo.Extension);
                        
                        // Supported, not yet encrypted files still fall back to copying when their
                        // extension is on the user's exclusion list, via IsIgnored.
                        if ((_dllRoutines.GetSupportedAudioFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                            results.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                        else
                            results.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                    }
                }
            }
            else
            {
                // Older libraries enable the structured and unstructured mapping only for the two
                // series license names, compared in their compact form.
                if (licenseName == "EnvisionCSeries" || licenseName == "EnvisionBSeries")
                {
                    if (structured)
                        results = MapFilesStructured(fileInfos);
                    else
                    {
                        string choice = ((ComboBoxItem)combobox_envision_settings_2.SelectedItem).Content.ToString();
                        results = MapFilesNotStructured(fileInfos, choice);
                    }
                }
                else
                {
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        bool isEncrypted = fileInfo.Name.Contains(StaticRoutines._coAbbr + fileInfo.Extension) || fileInfo.Name.Contains(StaticRoutines._encryptedOther + fileInfo.Extension);
                        
                        if ((_dllRoutines.GetSupportedAudioFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                            results.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                        else
                            results.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                    }    
                }
            }

            return results;
        }

        /// <summary>
        /// Maps files by the choice in the encrypt-type combo box. The first choice encrypts audio,
        /// video and document formats, and the second encrypts only image formats. Any other choice
        /// text returns an empty list, so no file is processed.
        /// </summary>
        private List<ETFile> MapFilesNotStructured(List<FileInfo> fileInfos, string choice)
        {
            List<ETFile> eTFiles = new List<ETFile>();

            // The choice is matched by its exact display text, so these literals must equal the
            // combo box item contents.
            if (choice == "Video, Audio & Documents Only")
            {
                foreach (FileInfo fileInfo in fileInfos)
                {
                    bool isAudio = _dllRoutines.GetSupportedAudioFormats().Contains(fileInfo.Extension.ToLower());
                    bool isVideo = _dllRoutines.GetSupportedVideoFormats().Contains(fileInfo.Extension.ToLower());
                    bool isDocument = _dllRoutines.GetSupportedDocumentFormats().Contains(fileInfo.Extension.ToLower());

                    bool isEncrypted = fileInfo.Name.Contains(StaticRoutines._coAbbr + fileInfo.Extension) || fileInfo.Name.Contains(StaticRoutines._encryptedOther + fileInfo.Extension);

                    if ((isAudio || isVideo || isDocument) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
            }
            else if (choice == "Images Only")
            {
                foreach (FileInfo fileInfo in fileInfos)
                {
                    bool isImage = _dllRoutines.GetSupportedImageFormats().Contains(fileInfo.Extension.ToLower());

                    bool isEncrypted = fileInfo.Name.Contains(StaticRoutines._coAbbr + fileInfo.Extension) || fileInfo.Name.Contains(StaticRoutines._encryptedOther + fileInfo.Extension);

                    if ((isImage) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
            }

            return eTFiles;
        }

        /// <summary>
        /// Maps files by the name of the top-level folder under the source that holds them: audio,
        /// video, image or documents. Each folder type only encrypts the formats the library
        /// reports for that type.
        /// </summary>
        private List<ETFile> MapFilesStructured(List<FileInfo> fileInfos)
        {
            List<ETFile> eTFiles = new List<ETFile>();

            foreach (FileInfo fileInfo in fileInfos)
            {
                bool isEncrypted = fileInfo.Name.Contains(StaticRoutines._coAbbr + fileInfo.Extension) || fileInfo.Name.Contains(StaticRoutines._encryptedOther + fileInfo.Extension);

                // Files directly in the source root, or under any other top-level folder, match no
                // branch and get no ETFile at all. They are neither encrypted nor copied, though
                // they still appear in the original checksum list.
                if (FirstWordIs(fileInfo).ToLowerInvariant() == "audio")
                {
                    if ((_dllRoutines.GetSupportedAudioFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
                else if (FirstWordIs(fileInfo).ToLowerInvariant() == "video")
                {
                    if ((_dllRoutines.GetSupportedVideoFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
                else if (FirstWordIs(fileInfo).ToLowerInvariant() == "image")
                {
                    if ((_dllRoutines.GetSupportedImageFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
                else if (FirstWordIs(fileInfo).ToLowerInvariant() == "documents")
                {
                    if ((_dllRoutines.GetSupportedDocumentFormats().Contains(fileInfo.Extension.ToLower())) && !isEncrypted)
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = IsIgnored(fileInfo) });
                    else
                        eTFiles.Add(new ETFile() { ETFilePath = fileInfo.FullName, ETFileIgnore = true });
                }
            }

            return eTFiles;
        }

        /// <summary>
        /// Returns the first path segment of the file below the source root, or an empty string
        /// when nothing remains.
        /// </summary>
        private string FirstWordIs(FileInfo sourceFileInfo)
        {
            string fileFolder = string.Empty;

            // The source text is removed wherever it occurs, not just as a prefix. For source
            // D:\src and file D:\src\Audio\a.mp3, "\Audio\a.mp3" remains and splits into "Audio"
            // and "a.mp3", so the result is "Audio".
            string r = sourceFileInfo.FullName.Replace(textbox_source_path.Text, string.Empty);
            string[] split = r.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length > 0)
            {
                fileFolder = split[0];
            }

            return fileFolder;
        }

        /// <summary>
        /// Returns true once splitting the trimmed text on commas completes. It returns false only
        /// when Split throws.
        /// </summary>
        private bool CanSplit(string s)
        {
            bool result = false;
            string[] splitText = null!;

            try
            {
                splitText = s.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries);
                
                result = true;
            }
            catch (Exception)
            {
                
            }

            return result;
        }

        /// <summary>
        /// Decides whether a file is a companion of another item with the same normalized stem in
        /// its folder. The stem drops "L"+extension, the two encrypted suffixes followed by the
        /// extension, and the extension, then is lowercased. For example, "clipL.mvi" and
        /// "clip.mp4" both give "clip".
        /// </summary>
        private bool IsThumbnail(FileInfo fileInfo)
        {
            bool result = false;

            string fileNameReplaced = fileInfo.Name.Replace("L" + fileInfo.Extension, string.Empty);
            fileNameReplaced = fileNameReplaced.Replace(StaticRoutines._coAbbr + fileInfo.Extension, string.Empty);
            fileNameReplaced = fileNameReplaced.Replace(StaticRoutines._encryptedOther + fileInfo.Extension, string.Empty);
            fileNameReplaced = fileNameReplaced.Replace(fileInfo.Extension, string.Empty).ToLower();

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName!);
                FileInfo[] files = directoryInfo.GetFiles();
                DirectoryInfo[] directoryInfos = directoryInfo.GetDirectories();

                foreach(DirectoryInfo d in directoryInfos)
                {
                    // A .mvi or .jpg file counts when a sibling directory carries its stem. That
                    // comparison is case-sensitive against the lowercased stem, so a folder named
                    // "Clip" does not match "clip".
                    if(d.Name == fileNameReplaced && (fileInfo.Extension.ToLower() == ".mvi" || fileInfo.Extension.ToLower() == ".jpg"))
                        return true;
                }

                foreach (FileInfo f in files)
                {
                    string allFileNameReplaced = f.Name.Replace("L" + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(StaticRoutines._coAbbr + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(StaticRoutines._encryptedOther + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(f.Extension, string.Empty).ToLower();

                    // Otherwise a sibling with the same stem and a different extension counts if
                    // that sibling is neither .jpg nor .mvi, or if this file is .mvi and the
                    // sibling is .jpg. So "clip.jpg" next to "clip.mp4" is true, while "clip.jpg"
                    // next to "clip.mvi" is false.
                    if((f.Extension.ToLower() != ".jpg" && f.Extension.ToLower() != ".mvi"
                       || fileInfo.Extension.ToLower() == ".mvi" && f.Extension.ToLower() == ".jpg") && fileNameReplaced == allFileNameReplaced && fileInfo.Extension.ToLower() != f.Extension.ToLower())
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch(Exception ex) 
            {
                // Folder read errors are logged and the method returns false.
                App.log4Net.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the full path of the first sibling that shares the normalized stem, as in
        /// IsThumbnail, has a different extension, and is a .jpg or .mvi. It returns an empty
        /// string when there is none or the folder cannot be read.
        /// </summary>
        private string GetThumbnail(FileInfo fileInfo)
        {
            string result = string.Empty;

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName!);
                FileInfo[] files = directoryInfo.GetFiles();

                string fileNameReplaced = fileInfo.Name.Replace("L" + fileInfo.Extension, string.Empty);
                fileNameReplaced = fileNameReplaced.Replace(StaticRoutines._coAbbr + fileInfo.Extension, string.Empty);
                fileNameReplaced = fileNameReplaced.Replace(StaticRoutines._encryptedOther + fileInfo.Extension, string.Empty);
                fileNameReplaced = fileNameReplaced.Replace(fileInfo.Extension, string.Empty).ToLower();

                foreach (FileInfo f in files)
                {
                    string allFileNameReplaced = f.Name.Replace("L" + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(StaticRoutines._coAbbr + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(StaticRoutines._encryptedOther + f.Extension, string.Empty);
                    allFileNameReplaced = allFileNameReplaced.Replace(f.Extension, string.Empty).ToLower();

                    if (fileNameReplaced == allFileNameReplaced && fileInfo.Extension.ToLower() != f.Extension.ToLower() && (f.Extension.ToLower() == ".jpg" || f.Extension.ToLower() == ".mvi"))
                    {
                        result = f.FullName;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns true when the file's extension is on the comma-separated exclusion list typed by
        /// the user. Errors are logged and count as not excluded.
        /// </summary>
        private bool IsIgnored(FileInfo fileInfo)
        {
            bool result = false;

            string[] ignoreList;

            try
            {
                ignoreList = textbox_exclude.Text.Split(',', StringSplitOptions.RemoveEmptyEntries);

                // Dots are removed on both sides and the entries are trimmed and lowercased. So
                // the list "MP4, .txt" matches "a.TXT" and "b.mp4", and an entry written with or
                // without a leading dot behaves the same.
                if (ignoreList.Any(e => e.Trim().ToLower().Replace(".", string.Empty) == fileInfo.Extension.ToLower().Replace(".", string.Empty)))
                    result = true;
            }
            catch(Exception ex) 
            {
                App.log4Net.Error(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Collapses every run of backslashes into one, so "C:\\a\\\b" becomes "C:\a\b". Paths then
        /// compare equal however their separators were typed.
        /// </summary>
        private string ReplaceDoubleBackslash(string path)
        {
            return Regex.Replace(path, @"\\{1,}", @"\");
        }

        /// <summary>
        /// Sums the file sizes in the directory and, recursively, in every subdirectory, stopping
        /// early once the running total exceeds 8.0E9 bytes.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long size = 0;

            // Add file sizes.
            FileInfo[] fis = d.GetFiles();

            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }

            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                // The limit is checked before each subdirectory is added. With 1 GB of root files
                // and subdirectories of 5, 4 and 3 GB, the total is 6e9 after the first, 10e9
                // after the second, and then it returns 10e9 without reading the third.
                if (size > 8.0E9)
                    return size;

                size += DirSize(di);
            }

            return size;
        }

        /// <summary>
        /// Worker body, started through Task.Run. It captures control values on the UI thread,
        /// derives the key, logs run details, writes the original checksums, then encrypts or
        /// copies each mapped file. Unless cancelled it then writes the output checksums, and
        /// finally it removes the password config file and unlocks the inputs.
        /// </summary>
        public async void StartEncryption(DirectoryInfo sourceDirectoryInfo, DirectoryInfo destinationDirectoryInfo)
        {
            string customKey = string.Empty;
            string pdfPassword = string.Empty;
            string licenseName = string.Empty;
            bool structured = false;
            bool timestampDynamic = true;
            byte[] privateKey = new byte[8];
            string pwdCfgFile = string.Empty;
            bool envisionSettingsVisible = false;
            bool pdfPasswordVisible = false;

            // Controls can only be read on their UI thread, so every control value the worker
            // needs is copied into locals inside one Dispatcher.Invoke.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                customKey = textbox_custom_key.Text.Trim();
                pdfPassword = textbox_pdf_password.Text.Trim();
                licenseName = Regex.Replace(((License)combobox_select_device.SelectedItem).LicenseName, @"[\s.]", "", RegexOptions.None);
                structured = (bool)radiobutton_structured.IsChecked;
                timestampDynamic = (bool)radiobutton_timestamp_dynamic.IsChecked;

                if(stackpanel_envision_settings.Visibility == Visibility.Visible)
                    envisionSettingsVisible = true;

                pdfPasswordVisible = stackpanel_envision_c_pdf_password.Visibility == Visibility.Visible;

                // The file-count maximum is set here and set again by
                // CalculateOriginalMD5Checksum. The encryption loop reports progress against this
                // same count.
                SetProgressBarMax(StaticRoutines._allOriginalFiles.Count);
            }));

            // A non-empty custom key is used as its UTF-8 bytes, replacing the 8-byte default
            // array. Otherwise the library supplies the key.
            if (customKey.Trim().Length > 0)
                privateKey = Encoding.UTF8.GetBytes(customKey);
            else
                privateKey = _dllRoutines.GetPrivateKey();

            // The key is salted in every case except one: when the structure settings panel is
            // shown and the fixed timestamp option is chosen, the key stays unsalted. With the
            // panel hidden, it is always salted.
            if(envisionSettingsVisible)
            {
                if(timestampDynamic)
                    privateKey = _dllRoutines.SaltPrivateKey(privateKey);
            }
            else
                privateKey = _dllRoutines.SaltPrivateKey(privateKey);

            // The run header in the job log records MD5 digests of the hardware serials, not the
            // raw values, followed by license, user, version and option details.
            JobLog jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "Motherboard S\\N: " + ActivationRoutines.ConvertToMD5(ActivationRoutines.GetMotherBoardSerialNumber()) };
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "CPU S\\N: " + ActivationRoutines.ConvertToMD5(ActivationRoutines.GetCpuSerialNumber()) };
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "License Name: " + StaticRoutines._selectedDevice};
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "User Email: " + StaticRoutines._user.UserEmail };
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = StaticRoutines._softwareName +" Version: " + StaticRoutines._softwareVersion };
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "Dynamic Time Stamp: " + timestampDynamic.ToString() };
            jobLogList.Add(jobLog);

            jobLog = new JobLog() { LogType = JobLog.JobLogType.Misc, LogText = "Structured: " + structured.ToString() };
            jobLogList.Add(jobLog);

            // A password config is written into the source only when a password was typed and both
            // the settings panel and the password panel were visible. Its path is added to both
            // lists, unless already present, so it is hashed and processed with the other files.
            if(pdfPassword != string.Empty && envisionSettingsVisible && pdfPasswordVisible)
            {
                pwdCfgFile = StaticRoutines.CreatePasswordCfg(sourceDirectoryInfo.FullName, structured, pdfPassword);
                bool listedInOriginalFiles = StaticRoutines._allOriginalFiles.Any(f => f.FullName == pwdCfgFile);
                bool listedInETFiles = StaticRoutines._allETFiles.Any(f => f.ETFilePath == pwdCfgFile);

                if (!listedInOriginalFiles)
                    StaticRoutines._allOriginalFiles.Add(new FileInfo(pwdCfgFile));

                if(!listedInETFiles)    
                    StaticRoutines._allETFiles.Add(new ETFile() { ETFilePath = pwdCfgFile });

            }
            // The original checksums are computed before any file is encrypted. A cancel during
            // that step makes the loop below break at its first check.
            CalculateOriginalMD5Checksum(sourceDirectoryInfo, destinationDirectoryInfo);

            int progressCounter = 0;

            // Pause and cancel are checked once per file, before the file is processed, so a file
            // already being handled finishes first unless the library's own Pause or Cancel stops
            // it.
            foreach (ETFile etFile in StaticRoutines._allETFiles)
            {
                FileInfo sourceFileInfo = new FileInfo(etFile.ETFilePath);

                // On pause the worker shows the paused state and polls once a second. Resume and
                // cancel both clear _paused, and after the wait the token decides whether the loop
                // ends.
                if (StaticRoutines._pause)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        SetProgressBarLabelAndValue("Paused " + sourceFileInfo.FullName + "...", progressCounter);

                        StaticRoutines._paused = true;

                        pauseButton.Visibility = Visibility.Hidden;
                        resumeButton.Visibility = Visibility.Visible;
                        cancelButton.Visibility = Visibility.Visible;

                    }));

                    while (StaticRoutines._paused)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetProgressBarLabelAndValue("Paused " + sourceFileInfo.FullName + "...", progressCounter);
                        }));

                        Thread.Sleep(1000);
                    }

                    if (StaticRoutines._cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                }
                else if (StaticRoutines._cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }
                
                try
                {
                    string destinationFilePath = string.Empty;
                    // The file path is wrapped as a DirectoryInfo only so that its Parent gives
                    // the folder that holds the file.
                    DirectoryInfo directoryInfo = new DirectoryInfo(sourceFileInfo.FullName)!;

                    if (!etFile.ETFileIgnore)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetProgressBarLabelAndValue(_encryptingLabel + " " + sourceFileInfo.FullName + "...", progressCounter);
                            SetProgressBarBytesValue(0);
                            SetProgressBarBytesMax(sourceFileInfo.Length);
                        }));


                        // The output path keeps the file's folder relative to the source. With
                        // source D:\src, file D:\src\Audio\a.mp3 and destination E:\out, it is
                        // "E:\out\" + "\Audio" + "\" + the shortened name from
                        // ShortenFileNameWithME.
                        destinationFilePath = destinationDirectoryInfo.FullName + @"\" + directoryInfo.Parent!.FullName.Replace(sourceDirectoryInfo.FullName, "") + @"\" + StaticRoutines.ShortenFileNameWithME(sourceFileInfo);

                        if (!Directory.Exists(new DirectoryInfo(destinationFilePath).Parent!.FullName))
                            Directory.CreateDirectory(new DirectoryInfo(destinationFilePath).Parent!.FullName);

                        jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Encrypting " + sourceFileInfo.FullName };
                        jobLogList.Add(jobLog);

                        // The library writes the encrypted output itself and reports byte progress
                        // through the properties the byte bar is bound to.
                        _dllRoutines.Encrypt(_dllRoutines.type, _dllRoutines.classInstance, licenseName, sourceFileInfo, destinationFilePath, privateKey, pdfPassword);

                        jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "OK" };
                        jobLogList.Add(jobLog);
                    }
                    else
                    {
                        // Copies have no byte progress, so the byte bar gets a maximum of 1, shows
                        // "-%..." and turns indeterminate until the copy returns, then it is set
                        // to 1 and 100.0%.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetProgressBarLabelAndValue(_copyingLabel + " " + sourceFileInfo.FullName + "...", progressCounter);
                            SetProgressBarBytesValue(0);
                            SetProgressBarBytesMax(1);
                            SetProgressBarBytesLabel("-%...");
                            progressbar_loading_bytes.IsIndeterminate = true;

                        }));

                  

                        // Copied files get their name from ShortenFileNameNoME, unlike encrypted
                        // ones, but keep the same relative folder layout.
                        destinationFilePath = destinationDirectoryInfo.FullName + @"\" + directoryInfo.Parent!.FullName.Replace(sourceDirectoryInfo.FullName, "") + @"\" + StaticRoutines.ShortenFileNameNoME(sourceFileInfo);
                        
                        if (!Directory.Exists(new DirectoryInfo(destinationFilePath).Parent!.FullName))
                            Directory.CreateDirectory(new DirectoryInfo(destinationFilePath).Parent!.FullName);

                        jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Copying " + sourceFileInfo.FullName };
                        jobLogList.Add(jobLog);

                        // Overwrites any existing file at the destination.
                        File.Copy(sourceFileInfo.FullName, destinationFilePath, true);

                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            progressbar_loading_bytes.IsIndeterminate = false;
                            SetProgressBarBytesLabel("100.0%...");
                            SetProgressBarBytesValue(1);

                        }));
                        
                        jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "OK" };
                        jobLogList.Add(jobLog);
                    }

                    // Each processed output is recorded for the output checksum pass, whether it
                    // was encrypted or copied.
                    StaticRoutines._allEncryptedFiles.Add(new FileInfo(destinationFilePath));

                    // The counter advances on success and on failure alike, so the bar moves one
                    // step per file either way.
                    progressCounter++;
                }
                catch (Exception ex)
                {
                    // A failure affects only its own file. It sets the shared error flag, which
                    // colours the completion message, logs the exception, and the loop continues
                    // with the next file.
                    StaticRoutines._error = true;

                    jobLog = new JobLog() { LogType = JobLog.JobLogType.Error, LogText = ex.ToString() };
                    jobLogList.Add(jobLog);

                    progressCounter++;

                    App.log4Net.Error(ex.ToString());
                }

            }

            // A cancelled run skips the output checksum pass, so the completion branch in
            // SetProgressBarLabelAndValue does not fire for it. In that case button_cancel_Click
            // restores the buttons.
            if(!StaticRoutines._cancellationTokenSource.IsCancellationRequested)
                await CalculateEncryptedMD5Checksum(destinationDirectoryInfo);

            // The password config is deleted after processing. Any failure is logged, and the
            // inputs are unlocked anyway.
            try
            {
                File.Delete(pwdCfgFile);
            }
            catch(Exception ex)
            {
                App.log4Net.Error(ex.ToString());
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                stackpanel_disable_when_encrypting.IsEnabled = true;
                progressBarBytes.IsIndeterminate = false;
            }));
        }

        #endregion // Encryption

        /// <summary>
        /// Shows the custom key entry. ResetLayout first clears the progress and the job log left
        /// from an earlier run.
        /// </summary>
        private void radiobutton_custom_key_Checked(object sender, RoutedEventArgs e)
        {
            ResetLayout();
            grid_custom_key.Visibility = Visibility.Visible;

        }

        private void radiobutton_default_key_Checked(object sender, RoutedEventArgs e)
        {
            // The null check skips this work when the event fires while the window is still being
            // built and the key grid does not exist yet.
            if (grid_custom_key != null)
            {
                ResetLayout();
                textbox_custom_key.Text = string.Empty;
                grid_custom_key.Visibility = Visibility.Collapsed;
            }
        }

        #region Move Files

        /// <summary>
        /// Creates a new "&lt;source name&gt;_ENCRYPTED" folder under the destination and returns
        /// its path. The suffix number comes from how many destination folder names contain that
        /// base. With only "Media_ENCRYPTED" present the count is 1, so "Media_ENCRYPTED (1)" is
        /// created. With the base and "(2)" present the count is 2, "(2)" exists, and "(3)" is
        /// created.
        /// </summary>
        private string CreateIncrementedDestinationDirectory(string sourcePath, string destinationPath)
        {
            DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(sourcePath);
            DirectoryInfo destinationDirectoryInfo = new DirectoryInfo(destinationPath);

            DirectoryInfo[] directories = destinationDirectoryInfo.GetDirectories();
            IEnumerable<DirectoryInfo> matches = directories.Where(di => di.Name.Contains(sourceDirectoryInfo.Name + "_ENCRYPTED"));

            int count = matches.Count();

            string destinationDirectory = "";
            if (count == 0)
            {
                Directory.CreateDirectory(destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED");

                destinationDirectory = destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED";
            }
            else
            {
                if (Directory.Exists(destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED (" + count.ToString() + ")"))
                {
                    Directory.CreateDirectory(destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED (" + (count + 1).ToString() + ")");
                    destinationDirectory = destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED (" + (count + 1).ToString() + ")";
                }
                else
                {
                    Directory.CreateDirectory(destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED (" + count.ToString() + ")");
                    destinationDirectory = destinationPath + @"\" + sourceDirectoryInfo.Name + "_ENCRYPTED (" + count.ToString() + ")";
                }

            }
            return destinationDirectory;
        }

        /// <summary>
        /// Writes "HASH *relative path" lines for every scanned original file, hashed with MD5,
        /// into the destination, then renames the text file to ORIGINAL_MD5.md5. The hash is 32
        /// uppercase hex digits and the path is relative to the source, for example "...
        /// *Audio\a.mp3".
        /// </summary>
        private void CalculateOriginalMD5Checksum(DirectoryInfo sourceDirectoryInfo, DirectoryInfo destinationDirectoryInfo)
        {
            JobLog jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Calculating Original MD5 Checksum..." };
            jobLogList.Add(jobLog);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetProgressBarMax(StaticRoutines._allOriginalFiles.Count);
                SetProgressBarLabelAndValue(_calculatingOMD5Label, 0);
            }));

            // AppendText adds to any leftover ORIGINAL_MD5.txt. The move at the end overwrites an
            // existing .md5 with the same name.
            StreamWriter sw = File.AppendText(destinationDirectoryInfo.FullName + @"\ORIGINAL_MD5.txt");
            int counter = 0;
            foreach (FileInfo fileInfo in StaticRoutines._allOriginalFiles)
            {

                try
                {
                    // Pause is checked before each file. On cancel during the pause, the partial
                    // list is closed and renamed, the bar shows the cancelled percentage, and the
                    // method returns early.
                    if (StaticRoutines._pause)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SetProgressBarLabelAndValue("Paused...", counter);

                            StaticRoutines._paused = true;

                            button_pause.Visibility = Visibility.Hidden;
                            button_resume.Visibility = Visibility.Visible;
                            button_cancel.Visibility = Visibility.Visible;
                        }));

                        // This wait updates nothing on screen. It ends when resume or cancel
                        // clears _paused.
                        while (StaticRoutines._paused)
                            Thread.Sleep(1000);

                        if (StaticRoutines._cancellationTokenSource.IsCancellationRequested)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                SetProgressBarCanceled(counter);
                            }));

                            sw.Flush();
                            sw.Close();
                            sw.Dispose();
                            File.Move(destinationDirectoryInfo.FullName + @"\ORIGINAL_MD5.txt", destinationDirectoryInfo.FullName + @"\ORIGINAL_MD5.md5", true);
                            return;
                        }
                    }
                    using (var md5 = MD5.Create())
                    {
                       using (var input = File.OpenRead(fileInfo.FullName))
                       {
                         // Only the source root plus one backslash is stripped, so the listed
                         // paths are relative and match the layout the worker recreates in the
                         // destination.
                         string line = BitConverter.ToString(md5.ComputeHash(input)).Replace("-", "").ToUpper() + " *" + fileInfo.FullName.Replace(sourceDirectoryInfo.FullName + @"\", "");
                         sw.WriteLine(line);
                          input.Close();
                          input.Dispose();
                       }
                    }
                }
                catch (Exception ex)
                {
                    jobLog = new JobLog() { LogType = JobLog.JobLogType.Error, LogText = "Error calculating md5 hash - " + ex.Message };
                    jobLogList.Add(jobLog);
                    App.log4Net.Error(ex.ToString());
                }
                
                // Files that fail to hash get an Error job log entry. They still advance the
                // counter, so the bar reaches its maximum.
                counter++;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SetProgressBarLabelAndValue(_calculatingOMD5Label, counter);
                }));

                
            }

            sw.Flush();
            sw.Close();
            sw.Dispose();

            File.Move(destinationDirectoryInfo.FullName + @"\ORIGINAL_MD5.txt", destinationDirectoryInfo.FullName + @"\ORIGINAL_MD5.md5", true);
        }

        /// <summary>
        /// Same procedure as CalculateOriginalMD5Checksum, applied to the outputs, with paths
        /// relative to the destination. It then logs the final outcome and tells the library the
        /// work is complete. It returns false only when cancelled during a pause.
        /// </summary>
        private async Task<bool> CalculateEncryptedMD5Checksum(DirectoryInfo destinationDirectoryInfo)
        {
            JobLog jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Calculating Encrypted MD5 Checksum..." };
            jobLogList.Add(jobLog);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetProgressBarMax(StaticRoutines._allEncryptedFiles.Count);
                SetProgressBarLabelAndValue(_calculatingEMD5Label, 0);
            }));


            try
            {
                // The outer try covers failures to create or move the checksum file. Those
                // failures are logged as errors, and the completion message still follows.
                StreamWriter sw = File.AppendText(destinationDirectoryInfo.FullName + @"\ENCRYPTED_MD5.txt");
                int counter = 0;
                foreach (FileInfo fileInfo in StaticRoutines._allEncryptedFiles)
                {
                    try
                    {
                        if (StaticRoutines._pause)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                SetProgressBarLabelAndValue("Paused...", counter);

                                StaticRoutines._paused = true;

                                button_pause.Visibility = Visibility.Hidden;
                                button_resume.Visibility = Visibility.Visible;
                                button_cancel.Visibility = Visibility.Visible;
                            }));

                            while (StaticRoutines._paused)
                                Thread.Sleep(1000);

                            if (StaticRoutines._cancellationTokenSource.IsCancellationRequested)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    SetProgressBarCanceled(counter);
                                }));

                                sw.Flush();
                                sw.Close();
                                sw.Dispose();
                                File.Move(destinationDirectoryInfo.FullName + @"\ENCRYPTED_MD5.txt", destinationDirectoryInfo.FullName + @"\ENCRYPTED_MD5.md5", true);
                                return false;
                            }
                        }
                        using (var md5 = MD5.Create())
                        {
                            using (var input = File.OpenRead(fileInfo.FullName))
                            {
                                // Output paths are made relative by stripping the destination root
                                // plus one backslash.
                                string line = BitConverter.ToString(md5.ComputeHash(input)).Replace("-", "").ToUpper() + " *" + fileInfo.FullName.Replace(destinationDirectoryInfo.FullName + @"\", "");

                                sw.WriteLine(line);
                                input.Close();
                                input.Dispose();

                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        jobLog = new JobLog() { LogType = JobLog.JobLogType.Error, LogText = "Error calculating md5 hash - " + ex.Message };
                        jobLogList.Add(jobLog);

                        App.log4Net.Error(ex.ToString());
                    }

                    counter++;

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // When the counter reaches the file count with this label,
                        // SetProgressBarLabelAndValue switches the window to its finished state.
                        // The encrypted checksum pass therefore drives the end of a normal run.
                        SetProgressBarLabelAndValue(_calculatingEMD5Label, counter);
                    }));
                }

                sw.Flush();
                sw.Close();
                sw.Dispose();
                File.Move(destinationDirectoryInfo.FullName + @"\ENCRYPTED_MD5.txt", destinationDirectoryInfo.FullName + @"\ENCRYPTED_MD5.md5", true);

            }
            catch (Exception ex)
            {
                jobLog = new JobLog() { LogType = JobLog.JobLogType.Error, LogText = "Error - " + ex.Message };
                jobLogList.Add(jobLog);

                App.log4Net.Error(ex.ToString());
            }

            // The final message depends on any Error entry in this run's job log, including
            // per-file and hashing failures.
            if (jobLogList.Any(jl => jl.LogType == JobLog.JobLogType.Error))
                jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Encryption completed with errors" };
            else
                jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Encryption complete" };

            _dllRoutines.SetProgressComplete();
            jobLogList.Add(jobLog);

            return true;
        }

        #endregion

        /// <summary>
        /// Applies a new device choice once the window has loaded. It stores the license id and
        /// name in StaticRoutines, saves the choice, reloads the library wrapper and sets which
        /// structure and password panels are shown.
        /// </summary>
        private void combobox_select_device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised while the window is being built are ignored.
            // MainWindow_Loaded calls this handler itself once loading has finished.
            if (IsLoaded)
            {
                ComboBox c = sender as ComboBox;

                if (c.SelectedItem != null)
                {
                    StaticRoutines._selectedLicenseId = ((License)c.SelectedItem).LicenseId;
                    StaticRoutines._selectedDevice = ((License)c.SelectedItem).LicenseName;
                    StaticRoutines.SelectedDevice = ((License)c.SelectedItem).LicenseName;

                    // The license is looked up again by id in the shared list, and the first match
                    // becomes _selectedLicense, which the structure and encrypt-type handlers
                    // read.
                    List<License> licenses = StaticRoutines._licenseList.Where(l => l.LicenseId == StaticRoutines._selectedLicenseId).ToList();

                    License license = null!;

                    if (licenses.Count > 0)
                        license = licenses.First();

                    Properties.Settings.Default.selectedDevice = StaticRoutines._selectedDevice;
                    Properties.Settings.Default.lastSelectedLicenseIndex = c.SelectedIndex;

                    Properties.Settings.Default.Save();

                    // Each selection builds a new wrapper for that license's library. The byte bar
                    // is rebound to it when ResetLayout runs below.
                    _dllRoutines = new DllRoutines(StaticRoutines._appData + @"\" + StaticRoutines._selectedLicenseId + ".dll");
                    StaticRoutines._selectedLicense = license;

                    // Only licenses that support the folder structure show the structure settings.
                    // With structured mode checked, the password panel is shown only for
                    // video-player devices with document formats.
                    if (license.structureSupported)
                    {
                        stackpanel_envision_settings.Visibility = Visibility.Visible;

                        if (radiobutton_structured.Visibility == Visibility.Visible && radiobutton_structured.IsChecked == true)
                        {
                            if (license.DeviceType == DllRoutines.DeviceType.Videoplayer && license.supportedDocumentFormats.Count == 0)
                            {
                                stackpanel_envision_settings_2.Visibility = Visibility.Collapsed;
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;
                                textblock_structured.Text = "Encryption process will go through all folders and files, and will encrypt depending on the folder type (Audio, Video, Image).";
                            }
                            else if (license.DeviceType == DllRoutines.DeviceType.Videoplayer && license.supportedDocumentFormats.Count > 0)
                            {
                                stackpanel_envision_settings_2.Visibility = Visibility.Collapsed;
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Visible;
                                textblock_structured.Text = "Encryption process will go through all folders and files, and will encrypt depending on the folder type (Audio, Video, Image, Documents).";
                            }

                        }
                        else if (radiobutton_not_structured.Visibility == Visibility.Visible && radiobutton_not_structured.IsChecked == true)
                        {
                            // In unstructured mode the password panel depends on the encrypt-type
                            // choice. Only the audio, video and documents choice on a video-player
                            // device with document formats shows it.
                            if (combobox_envision_settings_2.SelectedItem is ComboBoxItem selectedItem)
                            {
                                string content = selectedItem.Content.ToString();

                                if (content.Contains("Video,"))
                                {
                                    if (license.DeviceType == DllRoutines.DeviceType.Videoplayer && license.supportedDocumentFormats.Count == 0)
                                        stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;
                                    else if (license.DeviceType == DllRoutines.DeviceType.Videoplayer && license.supportedDocumentFormats.Count > 0)
                                        stackpanel_envision_c_pdf_password.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }
                    else
                        stackpanel_envision_settings.Visibility = Visibility.Collapsed;

                    // ResetLayout runs last so the byte bar visibility matches the library of the
                    // new device.
                    ResetLayout();
                }
            }
        }

        private void SetProgressBarLabel(string label)
        {
            textblock_loading.Text = label;
        }

        /// <summary>
        /// Sets the file-level bar and appends the percentage to the label. For example, 3 of 8
        /// reads as the label followed by 37.5 percent, in the current culture's format.
        /// </summary>
        private void SetProgressBarLabelAndValue(string label, int value)
        {
            progressbar_loading.Value = value;
            textblock_loading.Text = label + string.Format("{0:P1}", (double)value / progressbar_loading.Maximum);

            // The run ends here: when the value reaches the maximum during the encrypted checksum
            // pass, the buttons return to their idle state, the result is shown in green or red
            // with a notification, and _encrypting is cleared.
            if (value == progressbar_loading.Maximum && label == _calculatingEMD5Label)
            {
                button_pause.Visibility = Visibility.Hidden;
                button_resume.Visibility = Visibility.Hidden;
                button_cancel.Visibility = Visibility.Collapsed;
                button_encrypt.Visibility = Visibility.Visible;
                textblock_view_job_log.Visibility = Visibility.Visible;

                if (StaticRoutines._error || jobLogList.Any(jl => jl.LogType == JobLog.JobLogType.Error))
                {
                    textblock_loading.Text = "Encryption completed with errors. Please view job log for more details.";
                    progressbar_loading.Foreground = Brushes.Red;
                    ShowNotification("Encryption completed with errors. Please view job log for more details.", "Warning");
                }
                else
                {
                    textblock_loading.Text = "Encryption complete";
                    ShowNotification("Encryption complete", "Success");
                }

                StaticRoutines._encrypting = false;
            }
            
            // While a cancel is pending, every progress update shows the cancelled percentage in
            // yellow-green instead of the normal label.
            if (StaticRoutines._cancellationTokenSource.IsCancellationRequested)
            {
                progressbar_loading.Foreground = Brushes.YellowGreen;
                textblock_loading.Text = "Encryption canceled at  " + string.Format("{0:P1}", (double)value / progressbar_loading.Maximum);
                textblock_view_job_log.Visibility = Visibility.Visible;
            }
        }

        private void SetProgressBarCanceled(int value)
        {
            progressbar_loading.Foreground = Brushes.YellowGreen;
            progressbar_loading_bytes.Foreground = Brushes.YellowGreen;
            textblock_loading.Text = "Encryption canceled at  " + string.Format("{0:P1}", (double)value / progressbar_loading.Maximum);

            textblock_view_job_log.Visibility = Visibility.Visible;
        }

        private void SetProgressBarValue(int value)
        {
            progressbar_loading.Value = value;
        }

        private void SetProgressBarMax(int max)
        {
            progressbar_loading.Maximum = max;
        }

        /// <summary>
        /// The byte bar reads its values from the library wrapper's properties, so these setters
        /// write there rather than to the control.
        /// </summary>
        private void SetProgressBarBytesMax(long max)
        {

            // The maximum is kept at 1 or more, so a zero-byte file never gives the byte bar a
            // zero range.
            if (max > 0)
                _dllRoutines.maxPropertyChanged = max;
            else
                _dllRoutines.maxPropertyChanged = 1;
        }

        private void SetProgressBarBytesLabel(string label)
        {
            _dllRoutines.percentagePropertyChanged = label;
        }

        private void SetProgressBarBytesValue(long value)
        {
            _dllRoutines.progressPropertyChanged = value;
        }


        private void button_pause_Click(object sender, RoutedEventArgs e)
        {
            // Libraries above version 5 can pause inside a file, so the paused state shows at
            // once. In both branches _pause is set, and the worker and checksum loops see it
            // before their next file.
            if (_dllRoutines != null && _dllRoutines.GetVersion() > 5)
            {
                StaticRoutines._pause = true;

                _dllRoutines.Pause();

                SetProgressBarLabelAndValue("Paused... ", (int)progressbar_loading.Value);

                button_pause.Visibility = Visibility.Hidden;
                button_resume.Visibility = Visibility.Visible;
                button_cancel.Visibility = Visibility.Visible;
            }
            else
            {
                // Older libraries cannot be interrupted mid-file. The label reads "Pausing" until
                // the worker reaches the next file boundary and shows the paused state itself.
                StaticRoutines._pause = true;

                textblock_loading.Text = "Pausing, please wait...";
            }
        }

        /// <summary>
        /// After a Yes, it cancels the run, releases any paused loop, stops the library, unlocks
        /// the inputs, logs the cancellation and restores the idle buttons.
        /// </summary>
        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(this, "Are you sure?", "Cancel", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // The token is cancelled before _paused is cleared. A loop waiting on _paused
                // therefore sees the cancellation when it wakes, instead of going on to the next
                // file.
                StaticRoutines._cancellationTokenSource.Cancel();
                StaticRoutines._pause = false;
                StaticRoutines._paused = false;

                _dllRoutines.Cancel();
                StaticRoutines._encrypting = false;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    stackpanel_disable_when_encrypting.IsEnabled = true;

                    SetProgressBarCanceled((int)progressbar_loading.Value);

                    // The percentage comes from the file-level bar at the moment of the click.
                    JobLog jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Encryption canceled at  " + string.Format("{0:P1}", (int)progressbar_loading.Value / progressbar_loading.Maximum) };
                    jobLogList.Add(jobLog);

                    jobLog = new JobLog() { LogType = JobLog.JobLogType.Information, LogText = "Encryption canceled" };
                    jobLogList.Add(jobLog);

                }));

                button_resume.Visibility = Visibility.Hidden;
                button_cancel.Visibility = Visibility.Collapsed;
                button_encrypt.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Restores the running state, clears both pause flags so the polling loops continue, and
        /// tells the library to resume.
        /// </summary>
        private void button_resume_Click(object sender, RoutedEventArgs e)
        {
            button_resume.Visibility = Visibility.Hidden;
            button_cancel.Visibility = Visibility.Collapsed;
            button_pause.Visibility = Visibility.Visible;

            StaticRoutines._pause = false;
            StaticRoutines._paused = false;

            _dllRoutines.Resume();

            // The label goes back to the most recent job log text, which names the file being
            // processed.
            if (jobLogList.Count > 0)
                SetProgressBarLabelAndValue(jobLogList.Last().LogText + "...", (int)progressbar_loading.Value);
        }

        private void menuitem_activation_Click(object sender, RoutedEventArgs e)
        {
            LicensesWindow w = new LicensesWindow();
            w.Owner = this;
            w.ShowDialog();
        }

        /// <summary>
        /// Does nothing while a run is in progress. Otherwise it opens the source folder in
        /// Explorer, or reports that the path is missing.
        /// </summary>
        private void SourceFolderOpen(object sender, RoutedEventArgs e)
        {
            if (StaticRoutines._encrypting)
            {

            }
            else
            {
                if (Directory.Exists(textbox_source_path.Text))
                {
                    System.Diagnostics.Process.Start("explorer.exe", textbox_source_path.Text);
                }
                else
                {
                    MessageBox.Show(this, "Cannot open source folder because path doesn't exist. Please verify path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void DestinationFolderOpen(object sender, RoutedEventArgs e)
        {
            if (StaticRoutines._encrypting)
            {

            }
            else
            {
                if (Directory.Exists(textbox_destination_path.Text))
                {
                    System.Diagnostics.Process.Start("explorer.exe", textbox_destination_path.Text);
                }
                else
                {
                    MessageBox.Show(this, "Cannot open destination folder because path doesn't exist. Please verify path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Shows whether the typed source path exists. Only an existing path is saved, so a
        /// half-typed path never replaces the stored one.
        /// </summary>
        private void textbox_source_path_KeyUp(object sender, KeyEventArgs e)
        {
            ResetLayout();
            if (Directory.Exists(textbox_source_path.Text))
            {
                fontawesome_source_path_not_exists.Visibility = Visibility.Hidden;
                fontawesome_source_path_exists.Visibility = Visibility.Visible;
                Properties.Settings.Default.sourcePath = textbox_source_path.Text;
                Properties.Settings.Default.Save();
            }
            else
            {
                fontawesome_source_path_not_exists.Visibility = Visibility.Visible;
                fontawesome_source_path_exists.Visibility = Visibility.Hidden;
            }
        }

        private void textbox_destination_path_KeyUp(object sender, KeyEventArgs e)
        {
            ResetLayout();

            if (Directory.Exists(textbox_destination_path.Text))
            {
                fontawesome_destination_path_not_exists.Visibility = Visibility.Hidden;
                fontawesome_destination_path_exists.Visibility = Visibility.Visible;
                Properties.Settings.Default.destinationPath = textbox_destination_path.Text;
                Properties.Settings.Default.Save();
            }
            else
            {
                fontawesome_destination_path_not_exists.Visibility = Visibility.Visible;
                fontawesome_destination_path_exists.Visibility = Visibility.Hidden;
            }
        }

        private void textbox_custom_key_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            ResetLayout();
        }

        private void ViewJobLog(object sender, RoutedEventArgs e)
        {
            JobLogWindow j = new JobLogWindow();
            j.Owner = this;
            j.ShowDialog();
        }

        /// <summary>
        /// Returns the progress area to its idle state. It skips this while a run is in progress,
        /// because Preparation hides the encrypt button for the length of a run.
        /// </summary>
        private void ResetLayout()
        {
            if (button_encrypt != null)
            {
                if (button_encrypt.Visibility != Visibility.Hidden)
                {
                    SetProgressBarLabel("Progress");
                    SetProgressBarMax(1);
                    SetProgressBarValue(0);
                    SetProgressBarBytesValue(0);
                    progressBarBytes.IsIndeterminate = false;
                    textblock_loading.Text = "0%...";

                    // Clearing here throws away the job log of the previous run, so any change to
                    // the paths, key or device starts a fresh log.
                    jobLogList.Clear();

                    try
                    {
                        _dllRoutines.percentagePropertyChanged = "0%...";

                        // The byte bar is hidden for libraries below version 5 and shown for those
                        // above. Exactly version 5 leaves its visibility unchanged. These checks
                        // only run when the wrapper has a type set.
                        if (_dllRoutines.type != null && _dllRoutines.GetVersion() < 5)
                        {
                            textblock_loading_bytes.Visibility = Visibility.Hidden;
                            progressbar_loading_bytes.Visibility = Visibility.Hidden;
                        }
                        else if (_dllRoutines.type != null && _dllRoutines.GetVersion() > 5)
                        {
                            textblock_loading_bytes.Visibility = Visibility.Visible;
                            progressbar_loading_bytes.Visibility = Visibility.Visible;
                        }

                        textblock_loading_bytes.DataContext = _dllRoutines;
                        progressbar_loading_bytes.DataContext = _dllRoutines;
                    }
                    catch (Exception ex)
                    {
                        App.log4Net.Error(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Switches the explanation to structured mode and, for video-player devices, sets the
        /// password panel and the folder list text by whether the license has document formats.
        /// </summary>
        private void radiobutton_structured_Checked(object sender, RoutedEventArgs e)
        {
            textblock_structured.Visibility = Visibility.Visible;
            textblock_not_structured.Visibility = Visibility.Hidden;

            if (StaticRoutines._selectedLicense.DeviceType == DllRoutines.DeviceType.Videoplayer && StaticRoutines._selectedLicense.supportedDocumentFormats.Count == 0)
            {
                stackpanel_envision_settings_2.Visibility = Visibility.Collapsed;
                stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;
                textblock_structured.Text = "Encryption process will go through all folders and files, and will encrypt depending on the folder type (Audio, Video, Image).";
            }
            else if (StaticRoutines._selectedLicense.DeviceType == DllRoutines.DeviceType.Videoplayer && StaticRoutines._selectedLicense.supportedDocumentFormats.Count > 0)
            {
                stackpanel_envision_settings_2.Visibility = Visibility.Collapsed;
                stackpanel_envision_c_pdf_password.Visibility = Visibility.Visible;
                textblock_structured.Text = "Encryption process will go through all folders and files, and will encrypt depending on the folder type (Audio, Video, Image, Documents).";
            }
        }

        /// <summary>
        /// Unstructured mode needs the encrypt-type combo box, and making its panel visible also
        /// restores the saved choice through the IsVisibleChanged handlers.
        /// </summary>
        private void radiobutton_not_structured_Checked(object sender, RoutedEventArgs e)
        {
            stackpanel_envision_settings_2.Visibility = Visibility.Visible;
            textblock_structured.Visibility = Visibility.Hidden;
            textblock_not_structured.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Updates the explanation and password panel for the chosen encrypt type and saves the
        /// choice as a number.
        /// </summary>
        private void combobox_envision_settings_2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                ComboBox? c = sender as ComboBox;

                if (c != null)
                {
                    if (c.SelectedItem is ComboBoxItem selectedItem)
                    {
                        if (selectedItem.Content.ToString() == "Video, Audio & Documents Only")
                        {
                            textblock_images_only.Visibility = Visibility.Hidden;
                            textblock_video_audio_documents_only.Visibility = Visibility.Visible;
                            textblock_pdf_only.Visibility = Visibility.Hidden;
                            stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;

                            if (StaticRoutines._selectedLicense.DeviceType == DllRoutines.DeviceType.Videoplayer && StaticRoutines._selectedLicense.supportedDocumentFormats.Count > 0)
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Visible;
                            else
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;

                            // The saved number is later used directly as SelectedIndex in
                            // combobox_envision_settings_2_IsVisibleChanged. So 0 and 1 must match
                            // these items' positions in the combo box.
                            Properties.Settings.Default.structuredOption = 0;

                        }
                        else if (selectedItem.Content.ToString() == "Images Only")
                        {
                            textblock_images_only.Visibility = Visibility.Visible;
                            textblock_video_audio_documents_only.Visibility = Visibility.Hidden;
                            textblock_pdf_only.Visibility = Visibility.Hidden;
                            stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;

                            Properties.Settings.Default.structuredOption = 1;
                        }

                        Properties.Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Saves the size on every change. The constructor applies the 800 by 700 minimum when
        /// restoring it.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Properties.Settings.Default.mainWindowHeight = this.Height;
            Properties.Settings.Default.mainWindowWidth = this.Width;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saves whether the window is maximized, so the next start opens maximized or with the
        /// saved size.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                Properties.Settings.Default.mainWindowMaximized = true;
            else
                Properties.Settings.Default.mainWindowMaximized = false;

            Properties.Settings.Default.Save();
        }

        private void menuitem_view_help_Click(object sender, RoutedEventArgs e)
        {
            StaticRoutines.OpenUserGuide();
        }

        /// <summary>
        /// Refused during a run. Otherwise it clears licenses and the saved email, then closes, and
        /// MainWindow_Closing, seeing signOut, opens the login window.
        /// </summary>
        private void SignOut(object sender, RoutedEventArgs e)
        {
            if (!StaticRoutines._encrypting)
            {
                StaticRoutines.ResetLicenses();
                signOut = true;
                Properties.Settings.Default.userEmail = "";
                Properties.Settings.Default.Save();

                this.Close();

            }
            else
            {
                ShowNotification("Encryption is in progress, please cancel encryption process before signing out", "Error");
            }
        }

        /// <summary>
        /// Left clicks on the user panel open its context menu above the panel.
        /// </summary>
        private void UserMouseDown(object sender, MouseButtonEventArgs e)
        {
            // by pressing the left mouse button we will provide a context menu
            if (e.ChangedButton == MouseButton.Left)
            {
                var contextMenu = ((StackPanel)sender)!.ContextMenu;
                contextMenu!.PlacementTarget = (UIElement)sender!;
                contextMenu!.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                contextMenu!.IsOpen = true;
            }
        }

        private void ViewAccount(object sender, RoutedEventArgs e)
        {
            AccountWindow accountWindow = new AccountWindow();
            accountWindow.Owner = this;
            accountWindow.ShowDialog();
        }

        private void menuitem_about_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "Encryption Tool " + StaticRoutines._softwareVersion + "\nLicenses version "+ StaticRoutines._licensesVersion + "\nUser guide version " + StaticRoutines.GetUserGuideVersion() + "\nCopyright 2023 Bluefield Works. All Rights Reserved", "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #region Check For Updates
        /// <summary>
        /// Refused during a run. Otherwise it shows a progress window, updates licenses and the
        /// library in the background, reloads the license list on the UI thread, then reloads
        /// subscriptions and closes the progress window.
        /// </summary>
        private async void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            if (StaticRoutines._encrypting)
            {
                MessageBox.Show(this, "Cannot check for updates while encryption is in progress", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {

                DownloadWindow downloadWindow = new DownloadWindow();

                downloadWindow.Title = "Update";
                downloadWindow.SetMessage("Checking for updates...");
                downloadWindow.Show();

                await Task.Run(async () =>
                {
                    string result = string.Empty;
                    string updateLicenses = StaticRoutines.UpdateLicenses();
                    result += updateLicenses;

                    string updateDllVersion = StaticRoutines.UpdateDll();
                    result += "\n" + updateDllVersion;

                    // The two update messages are joined by a newline. When both are empty, only
                    // "\n" remains and trims to nothing, so no message box appears.
                    if (result.Trim() != string.Empty)
                    {
                        MessageBox.Show(result, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    StaticRoutines.GetDateTime();

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StaticRoutines.ManualCheckForUpdates();
                        StaticRoutines.LoadSoftwareLicenses();

                        int selectedIndex = combobox_select_device.SelectedIndex;
                        combobox_select_device.ItemsSource = StaticRoutines._licenseList;

                        // The previous index is kept only if it still fits the reloaded list.
                        // Otherwise the first device is selected.
                        if (selectedIndex < StaticRoutines._licenseList.Count)
                            combobox_select_device.SelectedIndex = selectedIndex;
                        else
                            combobox_select_device.SelectedIndex = 0;
                    }));
                });

                // These run after the background work has finished, back on the UI thread, so the
                // statuses are checked against the reloaded licenses.
                RegistryRoutines.GetSubscriptions();

                StaticRoutines.CheckSubscriptions();

                downloadWindow.Close();
            }
        }

        #endregion

        /// <summary>
        /// While the button is held, the password shows in the plain text box. HidePassword and
        /// leaving the icon switch back to the masked box.
        /// </summary>
        private void ShowPassword(object sender, MouseButtonEventArgs e)
        {
            passwordbox_pdf_password.Visibility = Visibility.Hidden;
            textbox_pdf_password.Visibility = Visibility.Visible;
        }

        private void HidePassword(object sender, MouseButtonEventArgs e)
        {
            passwordbox_pdf_password.Visibility = Visibility.Visible;
            textbox_pdf_password.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// When the encrypt-type panel becomes visible, the explanation and password panel are set
        /// again from the current choice, because they may not match the device shown before.
        /// </summary>
        private void stackpanel_envision_settings_2_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            StackPanel? s = sender as StackPanel;
            if (s != null)
            {
                if (s.Visibility == Visibility.Visible)
                {
                    if (combobox_envision_settings_2.SelectedItem is ComboBoxItem selectedItem)
                    {
                        if (selectedItem.Content.ToString() == "Images Only")
                        {
                            textblock_images_only.Visibility = Visibility.Visible;
                            textblock_video_audio_documents_only.Visibility = Visibility.Hidden;
                            textblock_pdf_only.Visibility = Visibility.Hidden;
                            stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;

                        }
                        else if (selectedItem.Content.ToString() == "Video, Audio & Documents Only")
                        {
                            textblock_images_only.Visibility = Visibility.Hidden;
                            textblock_video_audio_documents_only.Visibility = Visibility.Visible;
                            textblock_pdf_only.Visibility = Visibility.Hidden;
                            stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;

                            if (StaticRoutines._selectedLicense.DeviceType == DllRoutines.DeviceType.Videoplayer && StaticRoutines._selectedLicense.supportedDocumentFormats.Count > 0)
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Visible;
                            else
                                stackpanel_envision_c_pdf_password.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }

        private void fontawesome_show_password_MouseLeave(object sender, MouseEventArgs e)
        {
            passwordbox_pdf_password.Visibility = Visibility.Visible;
            textbox_pdf_password.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The two password fields mirror each other on every key release. StartEncryption and the
        /// validation read the text box, whichever field the user typed in.
        /// </summary>
        private void textbox_password_KeyUp(object sender, KeyEventArgs e)
        {
            passwordbox_pdf_password.Password = textbox_pdf_password.Text;
        }

        private void passwordbox_password_KeyUp(object sender, KeyEventArgs e)
        {
            textbox_pdf_password.Text = passwordbox_pdf_password.Password;
        }

        private void radiobutton_not_structured_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.structured = false;
            Properties.Settings.Default.Save();
        }

        private void radiobutton_structured_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.structured = true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Each time the combo box becomes visible, the saved encrypt-type index is restored.
        /// </summary>
        private void combobox_envision_settings_2_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ComboBox? c = sender as ComboBox;

            if (c != null)
            {
                if (c.Visibility == Visibility.Visible)
                {
                    c.SelectedIndex = Properties.Settings.Default.structuredOption;
                }

            }

        }

        /// <summary>
        /// The trimmed exclusion list is saved on each key release, and MainWindow_Loaded puts it
        /// back into the box on the next start.
        /// </summary>
        private void textbox_exclude_KeyUp(object sender, KeyEventArgs e)
        {
            Properties.Settings.Default.excludeExtensions = textbox_exclude.Text.Trim();
            Properties.Settings.Default.Save();
        }

        #region Notification

        private void button_notification_ok_Click(object sender, RoutedEventArgs e)
        {
            grid_notification.Visibility = Visibility.Collapsed;
            stackpanel_main.IsEnabled = true;
        }

        /// <summary>
        /// Shows the in-window notification and disables the main panel until the user confirms
        /// with OK or Enter. The type string chooses the icon and colour, and an unknown type keeps
        /// the previous icon.
        /// </summary>
        private void ShowNotification(string message, string type)
        {
            stackpanel_main.IsEnabled = false;

            if (type == "Warning")
            {
                fontawesome_notification.Icon = FontAwesome.WPF.FontAwesomeIcon.ExclamationTriangle;
                fontawesome_notification.Foreground = System.Windows.Media.Brushes.DarkOrange;
            }
            else if (type == "Success")
            {
                fontawesome_notification.Icon = FontAwesome.WPF.FontAwesomeIcon.CheckCircle;
                fontawesome_notification.Foreground = System.Windows.Media.Brushes.Green;
            }
            else if (type == "Error")
            {
                fontawesome_notification.Icon = FontAwesome.WPF.FontAwesomeIcon.Times;
                fontawesome_notification.Foreground = System.Windows.Media.Brushes.Red;
            }

            textblock_notification.Text = message;
            grid_notification.Visibility = Visibility.Visible;
        }

        #endregion

        /// <summary>
        /// Copies the newest job log entry to the application logger at the level that matches its
        /// type. When the list is cleared the count is zero and nothing is logged.
        /// </summary>
        private void JobLogList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (jobLogList.Count > 0)
            {
                JobLog jobLog = jobLogList.Last();

                if (jobLog.LogType == JobLog.JobLogType.Information || jobLog.LogType == JobLog.JobLogType.Misc)
                {
                    App.log4Net.Info(jobLog.LogText);
                }
                else if (jobLog.LogType == JobLog.JobLogType.Warning)
                {
                    App.log4Net.Warn(jobLog.LogText);
                }
                else if (jobLog.LogType == JobLog.JobLogType.Error)
                {
                    App.log4Net.Error(jobLog.LogText);
                }
            }
        }

        /// <summary>
        /// Clicks persist the choice, while the Checked handlers below only switch the explanation
        /// text. The Loaded handlers restore the choice on the next start.
        /// </summary>
        private void radiobutton_timestamp_dynamic_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.timestampdynamic = true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Shows the dynamic timestamp explanation and hides the fixed one.
        /// Radiobutton_timestamp_fixed_Checked does the reverse.
        /// </summary>
        private void radiobutton_timestamp_dynamic_Checked(object sender, RoutedEventArgs e)
        {
            textblock_timestamp_dynamic.Visibility = Visibility.Visible;
            textblock_timestamp_fixed.Visibility = Visibility.Hidden;
        }

        private void radiobutton_timestamp_fixed_Checked(object sender, RoutedEventArgs e)
        {
            textblock_timestamp_dynamic.Visibility = Visibility.Hidden;
            textblock_timestamp_fixed.Visibility = Visibility.Visible;
        }

        private void radiobutton_timestamp_fixed_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.timestampdynamic = false;
            Properties.Settings.Default.Save();
        }
    }
}
