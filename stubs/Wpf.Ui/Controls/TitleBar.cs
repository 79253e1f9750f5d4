// Stand-in for WPF-UI's TitleBar: a strip that shows a title in the window's content.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Shows <see cref="Title"/> as a heading line.</summary>
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", OnTitleChanged));

    /// <summary>
    /// The title text is the only child, so there are no minimize, maximize or close buttons,
    /// unlike WPF-UI's TitleBar, which draws them.
    /// </summary>
    private readonly TextBlock _text = new() { Margin = new Thickness(12, 8, 12, 8), FontWeight = FontWeights.SemiBold };

    public TitleBar()
    {
        AddVisualChild(_text);
        AddLogicalChild(_text);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (TitleBar)d;
        bar._text.Text = (string)e.NewValue;
        if (Window.GetWindow(bar) is { } window) window.Title = (string)e.NewValue;
    }

    protected override int VisualChildrenCount => 1;

    protected override System.Windows.Media.Visual GetVisualChild(int index) => _text;

    protected override Size MeasureOverride(Size constraint)
    {
        _text.Measure(constraint);
        return _text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _text.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
