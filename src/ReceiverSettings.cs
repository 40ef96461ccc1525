using System;
using System.IO;

namespace InvoiceGoReceiver;

// Receiver-specific behaviour: whether a newly imported invoice pops up straight
// away, and whether the receiver runs at sign-in and stays in the tray.
internal sealed class ReceiverSettings
{
    /// <summary>
    /// Defaults hold for any key missing from the file, so an absent line means start at sign-in
    /// and stay in the tray.
    /// </summary>
    public bool StartWithWindows { get; set; } = true;
    public bool OpenAfterReceive { get; set; }
    public bool MinimizeToTray { get; set; } = true;

    // Night reading mode for the receiver's windows.
    public bool DarkMode { get; set; }

    public static ReceiverSettings Load()
    {
        var settings = new ReceiverSettings();
        try
        {
            if (!File.Exists(AppPaths.SettingsFile)) return settings;
            foreach (var line in File.ReadAllLines(AppPaths.SettingsFile))
            {
                // Split at the first '=' only, so a value containing '=' stays whole; lines
                // without '=' are skipped.
                var pair = line.Split('=', 2);
                if (pair.Length != 2) continue;
                // Anything other than "true", in any case, reads as false, including a misspelt
                // value.
                var enabled = pair[1].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                // Unknown keys are ignored; duplicate keys let the last line win.
                switch (pair[0].Trim())
                {
                    case nameof(OpenAfterReceive): settings.OpenAfterReceive = enabled; break;
                    case nameof(StartWithWindows): settings.StartWithWindows = enabled; break;
                    case nameof(MinimizeToTray): settings.MinimizeToTray = enabled; break;
                    case nameof(DarkMode): settings.DarkMode = enabled; break;
                }
            }
        }
        catch { /* a damaged settings file falls back to defaults */ }
        return settings;
    }

    public void Save()
    {
        // The folder may not exist on first save; CreateDirectory does nothing if it already does.
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllLines(AppPaths.SettingsFile,
        [
            $"{nameof(OpenAfterReceive)}={OpenAfterReceive}",
            $"{nameof(StartWithWindows)}={StartWithWindows}",
            $"{nameof(MinimizeToTray)}={MinimizeToTray}",
            $"{nameof(DarkMode)}={DarkMode}"
        ]);
    }
}
