/*
 * Picks one of two brushes for a bool binding. The brushes are set as properties, usually in XAML.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Integrator.Converters
{
    public class BoolToColorConverter : IValueConverter
    {
        public Brush False { get; set; }

        public Brush True { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unset brush property yields null. A null or non-bool value throws on unboxing.
            return (bool)value ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
