using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Converters;

/// <summary>
/// Maps an InfoBar's <see cref="InfoBarSeverity"/> to its glyph: warning, error circle,
/// checkmark circle, and info for everything else.
/// </summary>
public sealed class SeverityToSymbolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a severity, null included, gets the info glyph.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is InfoBarSeverity severity ? severity switch
    {
        InfoBarSeverity.Warning => SymbolRegular.Warning24,
        InfoBarSeverity.Error => SymbolRegular.ErrorCircle24,
        InfoBarSeverity.Success => SymbolRegular.CheckmarkCircle24,
        _ => SymbolRegular.Info24,
    } : SymbolRegular.Info24;

    /// <summary>
    /// One-way only: a TwoWay binding would throw on write-back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
