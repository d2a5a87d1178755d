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

            MainWindow.jobLogList.CollectionChanged += JobLogList_CollectionChanged;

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
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var selectedItem = combobox_log_type.SelectedIndex;


                if (selectedItem != -1)
                {
                    if(MainWindow.jobLogList.Count > 0)
                    {
                        JobLog ja = MainWindow.jobLogList.Last();

                        //all
                        if (selectedItem == 0)
                        {
                            textbox_console_log.Text += ja.LogText + "\n";
                        }
                        //information
                        else if (selectedItem == 1)
                        {
                            if(ja.LogType == JobLog.JobLogType.Information || ja.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += ja.LogText + "\n";
                            }
                        }
                        else if (selectedItem == 2)
                        {
                            if (ja.LogType == JobLog.JobLogType.Warning || ja.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += ja.LogText + "\n";
                            }
                        }
                        else if (selectedItem == 3)
                        {
                            if (ja.LogType == JobLog.JobLogType.Error || ja.LogType == JobLog.JobLogType.Misc)
                            {
                                textbox_console_log.Text += ja.LogText + "\n";
                            }
                        }

                    }

                }

                textbox_console_log.ScrollToEnd();
            }));
        }

        private void JobLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            comboboxitem_all.IsSelected = true;
        }

        private void combobox_log_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem cbi = combobox_log_type.SelectedItem as ComboBoxItem;
            string text = string.Empty;
            switch (cbi.Content.ToString())
            {
                case "All":
                    foreach (JobLog ja in MainWindow.jobLogList)
                    {    
                        text += ja.LogText + "\n";
                    }
                    break;
                case "Information":
                    foreach (JobLog ja in MainWindow.jobLogList)
                    {
                        if (ja.LogType == JobLog.JobLogType.Information || ja.LogType == JobLog.JobLogType.Misc)
                        {
                            text += ja.LogText + "\n";
                        }
                    }
                    break;
                case "Warning":
                    foreach (JobLog ja in MainWindow.jobLogList)
                    {
                        if (ja.LogType == JobLog.JobLogType.Warning || ja.LogType == JobLog.JobLogType.Misc)
                        {
                            text += ja.LogText + "\n";
                        }
                    }
                    break;
                case "Error":
                    foreach (JobLog ja in MainWindow.jobLogList)
                    {
                        if (ja.LogType == JobLog.JobLogType.Error || ja.LogType == JobLog.JobLogType.Misc)
                        {
                            text += ja.LogText + "\n";
                        }
                    }
                    break;
                default:
                    return;
            }
            textbox_console_log.Text = text.Trim();
        }

        private void button_copy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(textbox_console_log.Text);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PELSARA.EncryptionTool.Properties.Settings.Default.logWindowHeight = this.Height;
            PELSARA.EncryptionTool.Properties.Settings.Default.logWindowWidth = this.Width;
            PELSARA.EncryptionTool.Properties.Settings.Default.Save();
        }

        private void Window_StateChanged(object? sender, EventArgs e)
        {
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
