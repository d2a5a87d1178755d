/*
 * Shows the shared job log from MainWindow.jobLogList in a text box, filtered by a combo box to
 * All, Information, Warning or Error; Misc entries appear under every filter. Choosing a filter
 * rebuilds the whole text from the list. After that, each change to the list appends only the
 * newest entry, and only if it passes the current filter. The window's size and maximized state
 * are saved to user settings whenever they change and are read back in the constructor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace PELSARA.EncryptionTool
{
    /// <summary>
    /// Interaction logic for JobLogWindow.xaml
    /// </summary>
    public partial class JobLogWindow : Window
    {     
        public JobLogWindow()
        {
            InitializeComponent();

            // The log list outlives this window, so the handler is removed again on Closed;
            // otherwise the closed window would stay referenced and keep receiving updates.
            MainWindow.jobLogList.CollectionChanged += JobLogList_CollectionChanged;

            // Saved width and height are applied only when the window was not last maximized;
            // otherwise it opens maximized at its default restore size.
            if (!PELSARA.EncryptionTool.Properties.Settings.Default.logWindowMaximized)
            {
                this.Height = PELSARA.EncryptionTool.Properties.Settings.Default.logWindowHeight;
                this.Width = PELSARA.EncryptionTool.Properties.Settings.Default.logWindowWidth;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
            this.Loaded += JobLogWindow_Loaded;
            this.Closed += (s, e) => MainWindow.jobLogList.CollectionChanged -= JobLogList_CollectionChanged;
        }

        private void JobLogList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The update goes through the dispatcher so that the text box is only touched on the
            // UI thread, whichever thread changed the list.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var selectedIndex = combobox_log_type.SelectedIndex;


                // Nothing is appended before a filter is chosen (index -1) or while the list is
                // empty, but the view still scrolls to the end.
                if (selectedIndex != -1)
                {
                    if(MainWindow.jobLogList.Count > 0)
                    {
                        // Only the last item is read, so each change is treated as one entry added
                        // at the end. Indexes 0 to 3 assume the combo box items are ordered All,
                        // Information, Warning, Error.
                        JobLog jobLog = MainWindow.jobLogList.Last();

                        //all
                        if (selectedIndex == 0)
                        {
                            textbox_console_log.Text += jobLog.LogText + "\n";
                        }
                        //information
                        else if (selectedIndex == 1)
                        {
                            if(jobLog.LogType == JobLog.JobLogType.Information || jobLog.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += jobLog.LogText + "\n";
                            }
                        }
                        else if (selectedIndex == 2)
                        {
                            if (jobLog.LogType == JobLog.JobLogType.Warning || jobLog.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += jobLog.LogText + "\n";
                            }
                        }
                        else if (selectedIndex == 3)
                        {
                            if (jobLog.LogType == JobLog.JobLogType.Error || jobLog.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += jobLog.LogText + "\n";
                            }
                        }

                    }

                }

                textbox_console_log.ScrollToEnd();
            }));
        }

        private void JobLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting All raises SelectionChanged, which fills the text box with every entry
            // logged before the window opened.
            comboboxitem_all.IsSelected = true;
        }

        private void combobox_log_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filters by the item's displayed text, so the case labels must match the combo box
            // item contents exactly; any other text returns and leaves the log unchanged.
            ComboBoxItem cbi = combobox_log_type.SelectedItem as ComboBoxItem;
            string text = string.Empty;
            switch (cbi.Content.ToString())
            {
                case "All":
                    foreach (JobLog jobLog in MainWindow.jobLogList)
                    {    
                        text += jobLog.LogText + "\n";
                    }
                    break;
                case "Information":
                    foreach (JobLog jobLog in MainWindow.jobLogList)
                    {
                        if (jobLog.LogType == JobLog.JobLogType.Information || jobLog.LogType == JobLog.JobLogType.Misc)
                        {
                            text += jobLog.LogText + "\n";
                        }
                    }
                    break;
                case "Warning":
                    foreach (JobLog jobLog in MainWindow.jobLogList)
                    {
                        if (jobLog.LogType == JobLog.JobLogType.Warning || jobLog.LogType == JobLog.JobLogType.Misc)
                        {
                            text += jobLog.LogText + "\n";
                        }
                    }
                    break;
                case "Error":
                    foreach (JobLog jobLog in MainWindow.jobLogList)
                    {
                        if (jobLog.LogType == JobLog.JobLogType.Error || jobLog.LogType == JobLog.JobLogType.Misc)
                        {
                            text += jobLog.LogText + "\n";
                        }
                    }
                    break;
                default:
                    return;
            }
            // Trim drops the newline after the last entry, along with any leading whitespace of
            // the first entry.
            textbox_console_log.Text = text.Trim();
        }

        private void button_copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies exactly what the current filter shows, not the whole log.
            Clipboard.SetText(textbox_console_log.Text);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Settings are saved on every size change, so the last size is still there after a
            // restart.
            PELSARA.EncryptionTool.Properties.Settings.Default.logWindowHeight = this.Height;
            PELSARA.EncryptionTool.Properties.Settings.Default.logWindowWidth = this.Width;
            PELSARA.EncryptionTool.Properties.Settings.Default.Save();
        }

        private void Window_StateChanged(object? sender, EventArgs e)
        {
            // Minimized counts as not maximized, so a window closed while minimized reopens at its
            // saved size.
            if (this.WindowState == WindowState.Maximized)
            {
                PELSARA.EncryptionTool.Properties.Settings.Default.logWindowMaximized = true;
                
            }
            else
            {
                PELSARA.EncryptionTool.Properties.Settings.Default.logWindowMaximized = false;

            }

            PELSARA.EncryptionTool.Properties.Settings.Default.Save();
        }
    }
}
