namespace PdfAnnotator.Settings;

/// <summary>
/// Runs a settings row straight from the command palette, without opening the settings window.
/// </summary>
public static class SettingsSearchPage
{
    /// <summary>Runs the row's <see cref="SettingsEntry.Set"/>; false when the row has none.</summary>
    public static bool InvokeSet(SettingsEntry entry)
    {
        if (entry.Set is null) return false;
        entry.Set();
        return true;
    }
}
