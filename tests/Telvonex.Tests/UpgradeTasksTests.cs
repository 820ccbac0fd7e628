/*
 * Checks that GenetecConfigFile.UpdateConfigFile changes an application configuration file so that
 * runtime/loadFromRemoteSources is enabled while its other settings are kept. It covers two cases:
 * the runtime section is absent, and the runtime section exists but disables the setting.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UpgradeTasks.Util;
using Xunit;

namespace Telvonex.Tests
{
    public class UpgradeTasksTests
    {
        [Fact]
        public void ServerConfigFileIsMadeToLoadDownloadedPluginsAndKeepsTheRest()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<configuration><appSettings><add key=\"a\" value=\"b\" /></appSettings></configuration>");
                // With no runtime section present, one is added holding the enabled element, and
                // appSettings keeps its entry.
                GenetecConfigFile.UpdateConfigFile(file);
                var document = XDocument.Load(file);
                Assert.Equal("true", (string)document.Root.Element("runtime").Element("loadFromRemoteSources").Attribute("enabled"));
                Assert.Equal("b", (string)document.Root.Element("appSettings").Element("add").Attribute("value"));

                File.WriteAllText(file, "<configuration><runtime><gcServer enabled=\"true\" /><loadFromRemoteSources enabled=\"false\" /></runtime></configuration>");
                GenetecConfigFile.UpdateConfigFile(file);
                var runtime = XDocument.Load(file).Root.Element("runtime");
                // Single shows that the existing disabled element is updated rather than a second
                // one being appended. gcServer survives alongside it.
                Assert.Equal("true", (string)runtime.Elements("loadFromRemoteSources").Single().Attribute("enabled"));
                Assert.NotNull(runtime.Element("gcServer"));
            }
            finally
            {
                // The temporary file is deleted even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
