/*
 * Turns a bound value into an HtmlWebViewSource whose Html is the value's ToString text, so a
 * WebView can show it; a null value gives a source with no Html set.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace LanneRex
{
    public class HtmlSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var html = new HtmlWebViewSource();

            if (value != null)
                html.Html = value.ToString();

            return html;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
