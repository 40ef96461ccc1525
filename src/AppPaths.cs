using System.IO;

namespace InvoiceGoReceiver;

// Where the receiver keeps received documents, its settings and its log. Read at each use, so the
// folders follow the user's profile as it is now.
internal static class AppPaths
{
    public static string RootFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        "InvoiceGoReceiver");

    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "InvoiceGoReceiver");

    public static string SettingsFile => Path.Combine(DataFolder, "settings.txt");

    public static string LogFile => Path.Combine(DataFolder, "receiver.log");
}
