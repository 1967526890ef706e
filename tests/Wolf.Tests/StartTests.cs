/*
 * Checks that Host's static setup registers the Wolf plug-in exactly once with its name and
 * version, and that all its components appear in the palette under the expected category paths.
 */
using System.Linq;
using Grasshopper;
using ValriVan;
using Xunit;

namespace Wolf.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsPluginAndItsComponentsInThePalette()
        {
            Host.NewEditor();
            var info = Instances.ComponentServer.Libraries.OfType<WolfPluginInfo>().Single();
            Assert.Equal("Wolf", info.Name);
            Assert.Equal("1.0.0", info.Version);

            // Ordinal ordering puts "WOLF" before "Wolf" because upper-case letters sort first,
            // which fixes the order of the expected list.
            var palette = Instances.ComponentServer.ObjectProxies
                .Where(p => p.Type.Assembly == typeof(WolfPluginInfo).Assembly)
                .Select(p => $"{p.Desc.Category} > {p.Desc.SubCategory} > {p.Desc.Name}").OrderBy(s => s, System.StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "WOLF > AI Tools > User Info", "WOLF > AI Tools > Wolf", "WOLF > AI Tools > Wolf Pack", "Wolf > Actions > ChatBot" }, palette);
        }
    }
}
