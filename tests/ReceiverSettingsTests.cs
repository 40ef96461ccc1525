/*
 * Round-trips ReceiverSettings through its file under a fresh HOME and checks how Load reads a
 * missing or hand-written file.
 */
namespace InvoiceGoReceiver.Tests;

public sealed class ReceiverSettingsTests : HomeFolderTest
{
    [Fact]
    public void SavedValuesComeBack()
    {
        new ReceiverSettings { StartWithWindows = false, OpenAfterReceive = true, MinimizeToTray = false, DarkMode = true }.Save();

        var loaded = ReceiverSettings.Load();

        Assert.Equal((false, true, false, true), (loaded.StartWithWindows, loaded.OpenAfterReceive, loaded.MinimizeToTray, loaded.DarkMode));
    }

    [Fact]
    public void MissingFileGivesDefaultsAndOnlyTrueReadsAsOn()
    {
        var defaults = ReceiverSettings.Load();
        Assert.Equal((true, false, true, false), (defaults.StartWithWindows, defaults.OpenAfterReceive, defaults.MinimizeToTray, defaults.DarkMode));

        Directory.CreateDirectory(AppPaths.DataFolder);
        // Only "true" in any case, with spaces around it, turns a flag on. So DarkMode=yes stays
        // off. The line without '=' and the unknown key are ignored, and absent keys keep their
        // defaults.
        File.WriteAllLines(AppPaths.SettingsFile, ["DarkMode=yes", "OpenAfterReceive = TRUE", "StartWithWindows", "Unknown=false"]);
        var loaded = ReceiverSettings.Load();

        Assert.Equal((true, true, true, false), (loaded.StartWithWindows, loaded.OpenAfterReceive, loaded.MinimizeToTray, loaded.DarkMode));
    }
}
