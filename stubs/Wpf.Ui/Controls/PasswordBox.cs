// Stand-in for WPF-UI's PasswordBox: a masked entry whose Password can be bound, with a placeholder.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Wpf.Ui.Controls;

/// <summary>A WPF password box with a bindable two-way <see cref="Password"/> and a <see cref="PlaceholderText"/>.</summary>
public class PasswordBox : ContentControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox), new PropertyMetadata("", OnPlaceholderChanged));

    /// <summary>
    /// The entry is a plain WPF PasswordBox held in this ContentControl, with no button to reveal
    /// the password, unlike WPF-UI's PasswordBox, which derives from WPF-UI's own TextBox and can
    /// show the typed text.
    /// </summary>
    private readonly System.Windows.Controls.PasswordBox _box = new();
    private readonly TextBlock _placeholder = new() { IsHitTestVisible = false, Opacity = 0.6, Margin = new Thickness(4, 2, 4, 2) };

    public PasswordBox()
    {
        // The inner box takes the focus: the wrapper is no tab stop of its own.
        IsTabStop = false;
        Focusable = false;
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        Content = grid;
        _box.PasswordChanged += (_, _) =>
        {
            if (Password != _box.Password) Password = _box.Password;
            ShowPlaceholder();
        };
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    private void ShowPlaceholder() =>
        _placeholder.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)d;
        var text = e.NewValue as string ?? "";
        if (box._box.Password != text) box._box.Password = text;
        box.ShowPlaceholder();
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((PasswordBox)d)._placeholder.Text = e.NewValue as string ?? "";
}
