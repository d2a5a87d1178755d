/*
 * Starts the desktop tool. The constructor creates a per-user log folder, prunes old or empty logs
 * and points the first log4net appender at a fresh timestamped file, all before any window exists.
 * App_Startup shows a progress window, runs the update and license refresh at most once a day, and
 * installs global exception logging. It then opens the main window or the login window, depending
 * on whether the stored user account is known. Settings are saved and the subscription and library
 * checks run before the chosen window is shown and the progress window closed.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net.Appender;

namespace PELSARA.EncryptionTool
{
    public partial class App : Application
    {
        /// <summary>
        /// Shared logger that the other classes in this document use for error logging; it is named
        /// after the App type.
        /// </summary>
        public static log4net.ILog log4Net = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public App()
        {
            StaticRoutines.IsProgramAlreadyRunning();
            // The folder must exist before DisposeLogs lists it and before the appender gets a
            // path inside it; each step swallows its own exceptions, so a failure here does not
            // stop startup.
            CreateLog4NetDirectory();
            DisposeLogs();
            SetLog4NetSettings();
        }
        private async void App_Startup(object sender, StartupEventArgs e)
        {


            DownloadWindow downloadWindow = new DownloadWindow();
            downloadWindow.Title = "Encryption Tool";
            downloadWindow.SetMessage("Starting up...");
            downloadWindow.Show();

            if (!Directory.Exists(StaticRoutines._appData + "\\"))
            {
                Directory.CreateDirectory(StaticRoutines._appData + "\\");
            }

            StaticRoutines.DeleteTempSetup();

            // The update and license refresh run only when a full day has passed since the stored
            // timestamp; for example, a check 23 hours ago gives TotalDays of about 0.96 and is
            // skipped.
            DateTime currentDateTime = DateTime.Now;
            DateTime previousDateTime = PELSARA.EncryptionTool.Properties.Settings.Default.lastAutoCheckUpdate;

            TimeSpan timeDifference = currentDateTime - previousDateTime;

            if (timeDifference.TotalDays >= 1)
            {
                StaticRoutines.AutomaticCheckForUpdates();
                StaticRoutines.UpdateLicenses();
                PELSARA.EncryptionTool.Properties.Settings.Default.lastAutoCheckUpdate = DateTime.Now;
            }

            StaticRoutines.LoadSoftwareLicenses();
            StaticRoutines.GetDateTime();

            // handle Unhandled Exception
            try
            {
                SetupExceptionHandling();

                StaticRoutines._user = RegistryRoutines.GetUserAccount();

                if (RegistryRoutines.UserExists(StaticRoutines._user.UserEmail))
                {
                    //Open the Main Window
                    Current.MainWindow = new MainWindow();
                }
                else
                {
                    //Open the Login Window
                    Current.MainWindow = new LoginWindow();
                }

            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Saving here persists the update timestamp set above, whichever branch ran.
            PELSARA.EncryptionTool.Properties.Settings.Default.Save();
            RegistryRoutines.GetSubscriptions();
            StaticRoutines.CheckSubscriptions();
            StaticRoutines.ForceDllUpdate();
            Current.MainWindow.Show();
            downloadWindow.Close();
        }

        private void SetupExceptionHandling()
        {
            // The AppDomain handler only logs, because the process cannot be kept alive from it.
            // The dispatcher handler sets Handled so that a UI-thread exception does not end the
            // app. SetObserved marks a faulted task's exception as observed.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                e.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };

        }
        private void LogUnhandledException(Exception exception, string source)
        {
            string message = $"Unhandled exception ({source})";

            // Whether or not reading the assembly name fails, the finally block logs the full
            // original exception and shows its message, so every caught exception reaches both the
            // log and the user.
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = string.Format("Unhandled exception in {0} v{1}", assemblyName.Name, assemblyName.Version);
            }
            catch (Exception ex)
            {
                App.log4Net.Error(ex.ToString());
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                App.log4Net.Error(exception.ToString());
                MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            }

        }

        private void DisposeLogs()
        {
            try
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Documents\\Fabrikam Works\\Encryption Tool\\Logs";

                var directory = new DirectoryInfo(folderPath);

                // An empty or whitespace-only file is deleted at once, and any other file only if
                // it was created more than 30 days ago. Any exception, such as a missing folder or
                // an unreadable file, silently ends the sweep and leaves the remaining files
                // untouched.
                FileInfo[] files = directory.GetFiles();

                foreach (var file in files)
                {
                    var creationTime = file.CreationTime;

                    if (File.ReadAllText(file.FullName).Trim().Length == 0)
                    {
                        File.Delete(file.FullName);
                        continue;
                    }

                    if (creationTime < DateTime.Now.AddDays(-30))
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private void CreateLog4NetDirectory()
        {
            try
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Documents\\Fabrikam Works\\Encryption Tool\\Logs");
            }
            catch (Exception)
            {
            }
        }

        private void SetLog4NetSettings()
        {
            try
            {
                // Only the first appender is redirected; if it is not a FileAppender, the cast
                // yields null and the assignment throws, which is swallowed. The
                // year-month-day_hour-minute-second name gives each launch its own file, and
                // ActivateOptions makes the appender use the new path.
                FileAppender fileAppender = log4net.LogManager.GetRepository().GetAppenders()[0] as FileAppender;

                fileAppender.File = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Documents\\Fabrikam Works\\Encryption Tool\\Logs\\log4net_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt";

                fileAppender.ActivateOptions();
            }
            catch (Exception)
            {
            }
        }

    }

}
