/*
 * An immutable record pairing a theme value with its label, compared by value.
 */
namespace AgentJobVisibility.App.ViewModels;

public sealed record ThemeOption(string Value, string Label);
