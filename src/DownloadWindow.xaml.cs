/*
 * Shows a progress window that downloads one file in the background: either a license file into
 * the app data folder, or an update installer into the temp folder. Each Start method starts a
 * thread that creates a WebClient, hooks its progress and completion events, and begins an
 * asynchronous download. The event handlers go back through the UI dispatcher to update the
 * progress bar and status text with SetLoadingMax and SetLoadingValue. A finished license download
 * closes the window. A finished update either launches the installer and exits the application, or
 * reports the failure and closes.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// GetWindowLong and SetWindowLong are used as a pair to read the window's style bits and
        /// write them back changed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Index that GetWindowLong and SetWindowLong use to address the window style value.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000; //close button

        public DownloadWindow()
        {
            InitializeComponent();

            //for disabling close button
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The style change waits for Loaded because the native window handle exists only once
            // the window is shown; before that WindowInteropHelper.Handle is zero.
            this.Loaded += DownloadingWindowLoaded;
        }

        private void DownloadingWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus into the window and onto the status text block.
            this.Focus();
            textblock_status.Focus();
            Keyboard.Focus(textblock_status);

            var hwnd = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU removes the system menu, and with it the caption's close button.
            // Masking the current value keeps every other style bit as it was.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        public void StartDownloadFile(string url)
        {
            // The file name is the text after the last '/', so a URL ending in "/files/key.lic"
            // gives "key.lic". With no '/', LastIndexOf returns -1 and the whole string is used.
            int index = url.LastIndexOf('/');
            var fileName = url.Substring(index + 1);

            Thread thread = new Thread(() =>
            {
                try
                {
                    // WebClient raises its events on the synchronization context captured when the
                    // download starts. This worker thread has none, so the handlers run on other
                    // threads and must reach the UI through the dispatcher.
                    var client = new WebClient();
                    client.DownloadProgressChanged += client_DownloadProgressChanged;
                    client.DownloadFileCompleted += client_DownloadFileCompleted;

                    // The app data folder is created when missing, since the download cannot write
                    // its file without it.
                    if (!Directory.Exists(StaticRoutines._appData + "\\"))
                        Directory.CreateDirectory(StaticRoutines._appData + "\\");

                    client.DownloadFileAsync(new Uri(url), StaticRoutines._appData + "\\" + fileName);
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown while setting up the download land here; errors
                    // during the transfer reach the completion handler instead.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show(this, "Failed to download license subscription", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                        App.log4Net.Error(ex.ToString());
                    }));
                }
            });
            thread.Start();
        }

        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetLoadingMax(int.Parse(e.TotalBytesToReceive.ToString(), System.Globalization.CultureInfo.InvariantCulture));
                SetLoadingValue("Status: Downloading License... ", int.Parse(e.BytesReceived.ToString(),System.Globalization.CultureInfo.InvariantCulture));
            }));
        }

        /// <summary>
        /// Closes the window without checking the event arguments, so a failed or cancelled license
        /// download closes it the same way as a finished one.
        /// </summary>
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.Close();
            }));
        }

        public void StartDownloadUpdate(string url)
        {
            Thread thread = new Thread(() =>
            {
                var client = new WebClient();
                client.DownloadProgressChanged += client_DownloadProgressChangedUpdate;
                client.DownloadFileCompleted += client_DownloadFileCompletedUpdate;

                // The completion handler starts the installer from this same temp path, so the two
                // path strings must stay identical.
                client.DownloadFileAsync(new Uri(url), System.IO.Path.GetTempPath() + "\\encryption-tool-setup.exe");
            });
            thread.Start();
        }

        void client_DownloadProgressChangedUpdate(object sender, DownloadProgressChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetLoadingMax(int.Parse(e.TotalBytesToReceive.ToString(), System.Globalization.CultureInfo.InvariantCulture));
                SetLoadingValue("Status: Downloading update... ", int.Parse(e.BytesReceived.ToString(), System.Globalization.CultureInfo.InvariantCulture));
            }));
        }

        void client_DownloadFileCompletedUpdate(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled or failed transfer logs the error if there is one, tells the user, and
            // closes the window without running anything.
            if (e.Cancelled || e.Error != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (e.Error != null)
                        App.log4Net.Error(e.Error.ToString());

                    MessageBox.Show(this, "Failed to download update", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                }));
                return;
            }

            try
            {
                ProcessStartInfo start = new ProcessStartInfo(System.IO.Path.GetTempPath() + "\\encryption-tool-setup.exe",
                    "");
                // UseShellExecute has to be false for RedirectStandardOutput to be allowed.
                start.UseShellExecute = false;
                start.CreateNoWindow = false;
                start.RedirectStandardOutput = true;

                Process process = new Process() { StartInfo = start };
                process.Start();

                // Once the installer process has started, the application ends with exit code 0,
                // run from the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Environment.Exit(0);
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.Close();
                }));
            }
        }

        /// <summary>
        /// Can be called from any thread because the text is set through the dispatcher.
        /// </summary>
        public void SetMessage(string message)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                textblock_status.Text = message;
            }));
        }

        /// <summary>
        /// Switches the bar from indeterminate to a determinate range ending at maximum; like
        /// SetLoadingValue, it must run on the UI thread.
        /// </summary>
        public void SetLoadingMax(int maximum)
        {
            progressbar_downloading.IsIndeterminate = false;
            progressbar_downloading.Maximum = maximum;
        }

        public void SetLoadingValue(string label, int value)
        {
            progressbar_downloading.Value = value;
            // The int value is divided by the double Maximum, then formatted as a percentage with
            // one decimal. For example, 512 of 2048 bytes gives 0.25, shown as 25.0 with the
            // culture's percent sign.
            textblock_status.Text = label + " " + string.Format("{0:P1}", (value / progressbar_downloading.Maximum));
        }

        public int GetLoadingValue()
        {
            // The cast truncates the bar's double value toward zero.
            return (int)progressbar_downloading.Value;
        }
    }
}
