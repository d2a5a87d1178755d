// Stand-in for the Ookii.Dialogs.Wpf package, which NuGet does not serve here.
// Only the members that the program uses: a TaskDialog shown as a small modal window with
// its content, the <A HREF="">...</A> part of that content as a link that raises
// HyperlinkClicked, and one button per entry of Buttons.
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Ookii.Dialogs.Wpf
{
    public enum ButtonType
    {
        Custom
    }

    public enum TaskDialogIcon
    {
        Information
    }

    public class HyperlinkClickedEventArgs : EventArgs
    {
    }

    public class TaskDialogButton
    {
        public ButtonType ButtonType { get; set; }
        public string Text { get; set; }
    }

    public class TaskDialog
    {
        public string WindowTitle { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public string Content { get; set; }
        public bool EnableHyperlinks { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;

        public TaskDialogButton ShowDialog()
        {
            TaskDialogButton clicked = null;
            Window window = new Window { Title = WindowTitle, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 400, Margin = new Thickness(0, 0, 0, 12) };

            Match link = Regex.Match(Content ?? string.Empty, "<A HREF=\"[^\"]*\">(.*?)</A>", RegexOptions.IgnoreCase);
            if (EnableHyperlinks && link.Success)
            {
                Hyperlink hyperlink = new Hyperlink(new Run(link.Groups[1].Value));
                hyperlink.Click += (s, e) => HyperlinkClicked?.Invoke(this, new HyperlinkClickedEventArgs());
                text.Inlines.Add(Content.Substring(0, link.Index));
                text.Inlines.Add(hyperlink);
                text.Inlines.Add(Content.Substring(link.Index + link.Length));
            }
            else
            {
                text.Text = Content;
            }

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (TaskDialogButton taskDialogButton in Buttons)
            {
                Button button = new Button { Content = taskDialogButton.Text, MinWidth = 75, Margin = new Thickness(6, 0, 0, 0) };
                button.Click += (s, e) => { clicked = taskDialogButton; window.Close(); };
                buttons.Children.Add(button);
            }

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(text);
            panel.Children.Add(buttons);
            window.Content = panel;
            window.ShowDialog();

            return clicked;
        }
    }
}
