using System.Globalization;
using System.Windows.Data;

namespace AgentJobVisibility.App.Converters;

/// <summary>Binds an enum to a RadioButton group: ConverterParameter is the enum member name.</summary>
public sealed class EnumToBoolConverter : IValueConverter
{
    /// <summary>
    /// Matches on the member name, so null or a non-string parameter reads as false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not null && parameter is string name
        && string.Equals(value.ToString(), name, StringComparison.Ordinal);

    /// <summary>
    /// Only the checked button writes back; unchecking returns DoNothing so the newly checked
    /// button's value stands.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true && parameter is string name ? Enum.Parse(targetType, name) : Binding.DoNothing;
}
