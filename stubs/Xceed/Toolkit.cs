// Stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit, not served on NuGet), with only the
// members SelnoLia uses: DateTimePicker is a text box holding a date in its CultureInfo, and
// MessageBox.Show hands on to WPF's own message box (the Yes/No button captions set through the
// style are not shown there). Mapped to the toolkit's XAML namespace.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Primitives")]

namespace Xceed.Wpf.Toolkit.Primitives
{
    public class InputBase : TextBox
    {
        public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;
    }
}

namespace Xceed.Wpf.Toolkit
{
    public class DateTimePicker : Primitives.InputBase
    {
        public DateTime? Value
        {
            get
            {
                DateTime value;
                return DateTime.TryParse(Text, CultureInfo, DateTimeStyles.None, out value) ? value : (DateTime?)null;
            }
            set { Text = value.HasValue ? value.Value.ToString(CultureInfo) : ""; }
        }
    }

    public class MessageBox : Control
    {
        public static readonly DependencyProperty YesButtonContentProperty =
            DependencyProperty.Register("YesButtonContent", typeof(object), typeof(MessageBox));
        public static readonly DependencyProperty NoButtonContentProperty =
            DependencyProperty.Register("NoButtonContent", typeof(object), typeof(MessageBox));

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(messageText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon);
        }
    }
}
