using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Services;

public static class DialogService
{
    public static async Task ShowErrorAsync(string title, string message)
    {
        // Headless runs show no window. The error only reaches the debug log.
        if (App.IsHeadless)
        {
            DebugLog.Write($"dialog suppressed: {title}");
            return;
        }
        var box = new MessageBox { Title = title, Content = message, CloseButtonText = "Close" };
        await box.ShowDialogAsync();
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string primaryText = "Continue", string closeText = "Cancel")
    {
        if (App.IsHeadless)
        {
            // A confirm has no safe default: refusing is what happens when nobody is there to answer.
            DebugLog.Write($"dialog suppressed (cancel): {title}");
            return false;
        }
        var box = new MessageBox { Title = title, Content = message, PrimaryButtonText = primaryText, CloseButtonText = closeText };
        var result = await box.ShowDialogAsync();
        // Any result other than the primary button counts as a refusal, including closing the box.
        return result == MessageBoxResult.Primary;
    }

    public static void CopyToClipboard(string text)
    {
        // A failed copy is swallowed, so this may do nothing and give no sign.
        try { System.Windows.Clipboard.SetText(text); }
        catch { /* clipboard can be locked by another app */ }
    }
}
