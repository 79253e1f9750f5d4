using System.Windows;

namespace AgentJobVisibility.App.Converters;

/// <summary>
/// Freezable shim that lets a DataGridTemplateColumn cell read a non-inherited DataContext property.
/// Bind Source={StaticResource BindingProxy} Path=Data.X.
/// </summary>
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Being a Freezable lets the proxy take the DataContext from the resource tree, which template
    /// cells cannot reach directly.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
