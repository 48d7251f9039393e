using System.Globalization;

namespace TeltaBex
{
    public class HalfWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double lWidth ? lWidth / 2 : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double lWidth ? lWidth * 2 : value;
        }
    }
}
