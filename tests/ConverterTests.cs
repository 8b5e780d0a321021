/*
 * Checks that the LocalParserFolder app setting shipped with the library names the parser folder,
 * and that this folder, resolved beside the assembly, contains package.json.
 */
using Galdetix.Ns1.Dodl2Dl5;
using Xunit;

public class ConverterTests
{
    [Fact]
    public void AppSettingsShippedWithLibraryPointAtLocalParser()
    {
        var folder = Configurator.GetAssemblyAppSetting("LocalParserFolder");
        Assert.Equal("LocalParser/file-parser", folder);
        var dir = Path.Combine(Path.GetDirectoryName(typeof(Configurator).Assembly.Location)!, folder!);
        Assert.True(File.Exists(Path.Combine(dir, "package.json")));
    }
}
