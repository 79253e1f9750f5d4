using System.Globalization;
using System.Windows.Data;

namespace AgentJobVisibility.App.Converters;

/// <summary>Negates a bool; a non-bool converts to true and back to false.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : true;
    /// <summary>
    /// ConvertBack mirrors Convert, so a two-way bool round-trips unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : false;
}
