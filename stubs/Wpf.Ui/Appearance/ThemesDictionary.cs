// Stand-in for WPF-UI's theme dictionary: the theme brushes Job Timeline reads, for light and dark, and the check-box, radio-button and tooltip styles that use them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Holds the theme brushes of the chosen <see cref="Theme"/>.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary()
    {
        // Check boxes and radio buttons draw their labels straight on the window: they take its text colour.
        foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton) })
            this[type] = new Style(type) { Setters = { Themed(Control.ForegroundProperty, "TextFillColorPrimaryBrush") } };
        // A tooltip is a card of the theme, with its text.
        this[typeof(ToolTip)] = new Style(typeof(ToolTip)) { Setters = { Themed(Control.ForegroundProperty, "TextFillColorPrimaryBrush"),
            Themed(Control.BackgroundProperty, "ApplicationBackgroundBrush"), Themed(Control.BorderBrushProperty, "ControlStrokeColorDefaultBrush") } };
        Fill();
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fill();
        }
    }

    private void Fill()
    {
        var dark = _theme == ApplicationTheme.Dark;
        Set("ControlFillColorDefaultBrush", dark ? 0x0FFFFFFFu : 0xB3FFFFFFu);
        Set("ControlStrokeColorDefaultBrush", dark ? 0x12FFFFFFu : 0x0F000000u);
        Set("TextFillColorPrimaryBrush", dark ? 0xFFFFFFFF : 0xE4000000);
        Set("TextFillColorSecondaryBrush", dark ? 0xC5FFFFFF : 0x9E000000);
        Set("SubtleFillColorSecondaryBrush", dark ? 0x0FFFFFFFu : 0x09000000u);
        Set("ApplicationBackgroundBrush", dark ? 0xFF202020 : 0xFFFAFAFA);
    }

    private static Setter Themed(DependencyProperty property, string key) => new(property, new DynamicResourceExtension(key));

    private void Set(string key, uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        this[key] = brush;
    }
}
