/*
 * Shows the signed-in user's licenses and handles the files exchanged to activate or renew them.
 * On load, subscriptions are read from the registry and checked, and the list is bound to the
 * shared license list. The two request handlers build a Subscription carrying MD5 hashes of the
 * motherboard and CPU serial numbers. They wrap it in JSON with a renewal flag, AES-encrypt it,
 * write it as Base64 to a .txt file and rename that to .lmr. The activate and renew handlers pass
 * a chosen .lma file to DisclosureWindow and then reload subscriptions. Window size and maximized
 * state are saved to settings and restored in the constructor.
 */
using log4net;
using Ookii.Dialogs.Wpf;
using System;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using TaskDialog = Ookii.Dialogs.Wpf.TaskDialog;
using TaskDialogButton = Ookii.Dialogs.Wpf.TaskDialogButton;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using System.Net.Http;
using CheckBox = System.Windows.Controls.CheckBox;
using Label = System.Windows.Controls.Label;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for LicensesWindow.xaml
    /// </summary>
    public partial class LicensesWindow : Window
    {
        public LicensesWindow()
        {
            InitializeComponent();

            // The saved width and height are applied only when the window was not last maximized,
            // so a maximized window keeps its default restore size.
            if (!Properties.Settings.Default.licensesWindowMaximized)
            {
                this.Height = Properties.Settings.Default.licensesWindowHeight;
                this.Width = Properties.Settings.Default.licensesWindowWidth;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
            // Subscription loading waits for Loaded so the list control exists before its source
            // is set.
            this.Loaded += new RoutedEventHandler(LicensesWindow_Loaded);
        }

        private void LicensesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The order matters: subscriptions are reloaded from the registry before they are
            // checked, and the list is bound only after both steps.
            RegistryRoutines.GetSubscriptions();
            StaticRoutines.CheckSubscriptions();
            listview_licenses.ItemsSource = StaticRoutines._licenseList;
        }

        private void button_request_new_license_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Export Activation Request To -";
            fbd.UseDescriptionForTitle = true;

            System.Windows.Forms.DialogResult result = fbd.ShowDialog();
            
            // The export goes ahead only if the dialog was not cancelled and the selected folder
            // exists, so an empty selection is also skipped.
            if (Directory.Exists(fbd.SelectedPath) && result != System.Windows.Forms.DialogResult.Cancel)
            {
                var button = sender as Button;
                // The license comes from the clicked button's DataContext, which is the list row
                // it sits in.
                License license = button.DataContext as License;

                Subscription liveSubscription = new Subscription();
                liveSubscription.SubscriptionLicense = license;
                liveSubscription.SubscriptionUser = StaticRoutines._user;
                // Hardware serials are stored only as MD5 hashes.
                liveSubscription.SubscriptionMBSN = ActivationRoutines.ConvertToMD5(ActivationRoutines.GetMotherBoardSerialNumber());
                liveSubscription.SubscriptionCPUSN = ActivationRoutines.ConvertToMD5(ActivationRoutines.GetCpuSerialNumber());
                // A new request always starts as INACTIVE, stamped with today's date in
                // day/month/year form with the invariant culture.
                liveSubscription.SubscriptionStatus = Subscription.Status.INACTIVE;
                liveSubscription.SubscriptionCreationDate = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);


                // For a license named "Pro Edition" this gives "Pro_Edition_REQUEST.txt" in the
                // chosen folder.
                string activationRequestPath = fbd.SelectedPath + "\\" + license.LicenseName.Replace(" ", "_") + "_REQUEST.txt";

                // AppendText adds to a file of the same name if one is already there, rather than
                // starting a new one.
                StreamWriter activationRequest = File.AppendText(activationRequestPath);
                // The renewal flag is the string "false", not a JSON boolean.
                string clearTextActivationRequest = "{ \"renewal\" : \"false\", \"subscription\" : " + JsonConvert.SerializeObject(liveSubscription) + " }";
                activationRequest.WriteLine(Convert.ToBase64String(RegistryRoutines.EncryptStringToBytesAes(clearTextActivationRequest)));

                activationRequest.Flush();
                activationRequest.Close();
                activationRequest.Dispose();

                // Renaming with overwrite set replaces any earlier .lmr for the same license.
                File.Move(activationRequestPath, activationRequestPath.Replace(".txt", ".lmr"), true);

                TaskDialog taskDialog = new TaskDialog();
                taskDialog.WindowTitle = "Success";
                taskDialog.MainIcon = TaskDialogIcon.Information;
                taskDialog.Content = "Activation request exported successfully. Please send request to - <A HREF=\"\">subscriptions@vendor.example</A>";
                taskDialog.EnableHyperlinks = true;
                // A click on the link in the dialog opens a mail draft through
                // TaskDialog_HyperlinkClicked.
                taskDialog.HyperlinkClicked += TaskDialog_HyperlinkClicked;
                taskDialog.Buttons.Add(new TaskDialogButton() { ButtonType = ButtonType.Custom, Text = "OK" });
                taskDialog.ShowDialog();
            }
        }

        private void button_activate_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            License license = button.DataContext as License;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Activate License - Select License Activation File";
            openFileDialog.DefaultExt = ".lma";
            openFileDialog.Filter = "LMA Activation File (.lma)|*.lma";

            if (openFileDialog.ShowDialog() == true)
            {
                // The false argument opens DisclosureWindow for a first activation rather than a
                // renewal.
                DisclosureWindow disclosureWindow = new DisclosureWindow(openFileDialog.FileName, license, false);
                disclosureWindow.Owner = this;
                disclosureWindow.ShowDialog();
                // Subscriptions are reloaded and checked after the modal closes, so any activation
                // it performed shows up.
                RegistryRoutines.GetSubscriptions();
                StaticRoutines.CheckSubscriptions();
            }
        }

        private void button_renew_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            License license = button.DataContext as License;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Renew License - Select License Renewal File";
            openFileDialog.DefaultExt = ".lma";
            openFileDialog.Filter = "LMA Activation File (.lma)|*.lma";

            if (openFileDialog.ShowDialog() == true)
            {
                // The true argument opens DisclosureWindow in renewal mode.
                DisclosureWindow disclosureWindow = new DisclosureWindow(openFileDialog.FileName, license, true);
                disclosureWindow.Owner = this;
                disclosureWindow.ShowDialog();
                RegistryRoutines.GetSubscriptions();
                StaticRoutines.CheckSubscriptions();
            }
        }

        private void button_request_a_renewal_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Export Renewal Request To - ";
            fbd.UseDescriptionForTitle = true;

            System.Windows.Forms.DialogResult result = fbd.ShowDialog();

            if (Directory.Exists(fbd.SelectedPath) && result != System.Windows.Forms.DialogResult.Cancel)
            {

                var button = sender as Button;
                License license = button.DataContext as License;

                // This reuses the stored subscription whose license has the same LicenseId, and
                // First throws InvalidOperationException if there is none.
                Subscription subscription = StaticRoutines._subscriptionList.Where(s => s.SubscriptionLicense.LicenseId == license.LicenseId).First();

                subscription.SubscriptionLicense = license;
                subscription.SubscriptionUser = StaticRoutines._user;
                subscription.SubscriptionMBSN = ActivationRoutines.ConvertToMD5(ActivationRoutines.GetMotherBoardSerialNumber());
                subscription.SubscriptionCPUSN = ActivationRoutines.ConvertToMD5(ActivationRoutines.GetCpuSerialNumber());
                // Unlike a new request, the status is copied from the license instead of being
                // reset to INACTIVE.
                subscription.SubscriptionStatus = license.LicenseStatus;
                subscription.SubscriptionCreationDate = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);


                // The _RENEWAL suffix keeps this file apart from an activation request for the
                // same license.
                string activationRequestPath = fbd.SelectedPath + "\\" + license.LicenseName.Replace(" ", "_") + "_RENEWAL.txt";

                StreamWriter renewalRequest = File.AppendText(activationRequestPath);
                // The renewal flag here is the string "true", and the rest of the payload has the
                // same shape as an activation request.
                renewalRequest.WriteLine(Convert.ToBase64String(RegistryRoutines.EncryptStringToBytesAes("{ \"renewal\" : \"true\", \"subscription\" : " + JsonConvert.SerializeObject(subscription) + " }")));

                renewalRequest.Flush();
                renewalRequest.Close();
                renewalRequest.Dispose();

                File.Move(activationRequestPath, activationRequestPath.Replace(".txt", ".lmr"), true);

                TaskDialog taskDialog = new TaskDialog();
                taskDialog.WindowTitle = "Success";
                taskDialog.MainIcon = TaskDialogIcon.Information;
                taskDialog.Content = "Renewal request exported successfully. Please send request to - <A HREF=\"\">subscriptions@vendor.example</A>";
                taskDialog.EnableHyperlinks = true;
                taskDialog.HyperlinkClicked += TaskDialog_HyperlinkClicked;
                taskDialog.Buttons.Add(new TaskDialogButton() { ButtonType = ButtonType.Custom, Text = "OK" });
                taskDialog.ShowDialog();
            }
        }

        private async void TaskDialog_HyperlinkClicked(object sender, HyperlinkClickedEventArgs e)
        {
            // The draft has a fixed subject and an empty body.
            var mailto = string.Format("mailto:{0}?Subject={1}&Body={2}", "subscriptions@reseller.example", "License Request", "");
            // Escaping turns the space in the subject into %20.
            mailto = Uri.EscapeUriString(mailto);
            // UseShellExecute is needed so the mailto URI opens in the default mail handler
            // instead of being run as a program.
            Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every size change is written to settings at once, so the last size survives a
            // restart.
            Properties.Settings.Default.licensesWindowHeight = this.Height;
            Properties.Settings.Default.licensesWindowWidth = this.Width;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The flag saved here decides, in the constructor, whether the saved size or the maximized
        /// state is restored.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                Properties.Settings.Default.licensesWindowMaximized = true;
            }
            else
            {
                Properties.Settings.Default.licensesWindowMaximized = false;
            }
            Properties.Settings.Default.Save();
        }
    }
}
