// Stand-in for WPF-UI's enums that Job Timeline names.
namespace Wpf.Ui.Controls;

/// <summary>How serious a banner's message is.</summary>
public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}

/// <summary>The icons a banner may show.</summary>
public enum SymbolRegular
{
    Info24,
    Warning24,
    ErrorCircle24,
    CheckmarkCircle24,
}

/// <summary>A window's backdrop; plain WPF draws none, so it is only carried along.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}
