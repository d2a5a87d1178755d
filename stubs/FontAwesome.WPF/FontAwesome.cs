// Stand-in for the FontAwesome.WPF package, which NuGet does not serve here.
// Only the members that the program's XAML and code use: the FontAwesome control and
// the icon names it is given. Each icon is shown as a plain Unicode symbol.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Bars,
        Check,
        CheckCircle,
        Close,
        ExclamationTriangle,
        Eye,
        EyeSlash,
        InfoCircle,
        PenSquare,
        QuestionCircle,
        Times,
        TimesCircle,
        User,
        UserCircle
    }

    public class FontAwesome : TextBlock
    {
        private static readonly Dictionary<FontAwesomeIcon, string> _symbols = new Dictionary<FontAwesomeIcon, string>
        {
            { FontAwesomeIcon.None, "" },
            { FontAwesomeIcon.Bars, "\u2630" },
            { FontAwesomeIcon.Check, "\u2713" },
            { FontAwesomeIcon.CheckCircle, "\u2714" },
            { FontAwesomeIcon.Close, "\u2715" },
            { FontAwesomeIcon.ExclamationTriangle, "\u26A0" },
            { FontAwesomeIcon.Eye, "\u25C9" },
            { FontAwesomeIcon.EyeSlash, "\u2298" },
            { FontAwesomeIcon.InfoCircle, "\u24D8" },
            { FontAwesomeIcon.PenSquare, "\u270E" },
            { FontAwesomeIcon.QuestionCircle, "?" },
            { FontAwesomeIcon.Times, "\u2716" },
            { FontAwesomeIcon.TimesCircle, "\u2297" },
            { FontAwesomeIcon.User, "\u263A" },
            { FontAwesomeIcon.UserCircle, "\u263B" }
        };

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(FontAwesomeIcon), typeof(FontAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((FontAwesome)d).Text = _symbols[(FontAwesomeIcon)e.NewValue]));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
