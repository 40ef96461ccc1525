/*
 * Checks DeviceAliases' name cleaning and its alias file. HomeFolderTest gives each test a fresh
 * HOME, so the file starts absent.
 */
namespace InvoiceGoReceiver.Tests;

public sealed class DeviceAliasesTests : HomeFolderTest
{
    [Fact]
    public void CleanFoldsWhiteSpaceDropsControlCharactersAndCuts()
    {
        Assert.Equal("Galaxy S21", DeviceAliases.Clean("\tGalaxy\u0007  \r\n S21 "));
        // A 100-character name is cut to the first 64.
        Assert.Equal(new string('x', 64), DeviceAliases.Clean(new string('x', 100)));
        Assert.Equal("", DeviceAliases.Clean(" \u0000 \t"));
    }

    [Fact]
    public void NameIsKeptInTheFileUntilCleared()
    {
        // The '=' inside the name survives the file because Load splits each line at its first '='
        // only. The run of inner spaces folds to one.
        DeviceAliases.Set("192.168.1.20", " Sara=Work   phone ");
        DeviceAliases.Set("192.168.1.21", "Office");
        Assert.Equal("Sara=Work phone", DeviceAliases.Get("192.168.1.20"));

        DeviceAliases.Set("192.168.1.20", "");
        Assert.Equal("", DeviceAliases.Get("192.168.1.20"));
        Assert.Equal("Office", DeviceAliases.Get("192.168.1.21"));
    }
}
