using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace QuabeDor
{
    /// <summary>
    /// A converter usable straight from XAML, made like IconConverter: the markup extension hands
    /// out one shared instance of T, and converting back is not supported.
    /// </summary>
    public abstract class ConverterBase<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        static T _converter = null;
        public abstract object Convert(object value, System.Type targetType, object parameter, CultureInfo culture);

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
                _converter = new T();

            return _converter;
        }
    }
}
