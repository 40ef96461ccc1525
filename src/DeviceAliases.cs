using System.IO;
using System.Text.RegularExpressions;

namespace InvoiceGoReceiver;

// The shown form of a device name, and the names the user gives devices, kept per address in
// DataFolder as address=name lines.
internal static class DeviceAliases
{
    private const int MaxLength = 64;

    private static string AliasFile => Path.Combine(AppPaths.DataFolder, "devices.txt");

    public static string Clean(string name)
    {
        var text = new string(Regex.Replace(name, @"\s+", " ").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return text.Length > MaxLength ? text[..MaxLength] : text;
    }

    /// <summary>The user's name for the address, or "" when it has none.</summary>
    public static string Get(string address) => Load().GetValueOrDefault(address, "");

    /// <summary>Names the address; an empty name clears it.</summary>
    public static void Set(string address, string name)
    {
        var aliases = Load();
        name = Clean(name);
        if (name.Length == 0) aliases.Remove(address);
        else aliases[address] = name;
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllLines(AliasFile, aliases.Select(pair => pair.Key + "=" + pair.Value));
    }

    private static Dictionary<string, string> Load()
    {
        var aliases = new Dictionary<string, string>();
        if (!File.Exists(AliasFile)) return aliases;
        foreach (var line in File.ReadAllLines(AliasFile))
        {
            // Split at the first '=' only: an address holds none, a name may.
            var pair = line.Split('=', 2);
            if (pair.Length == 2) aliases[pair[0].Trim()] = pair[1].Trim();
        }
        return aliases;
    }
}
