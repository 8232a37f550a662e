using Xunit;

namespace XMLS.Tests
{
    public class EngineTests
    {
        [Fact]
        public void ScriptPageRunsMain()
        {
            Assert.Equal("hello you", Site.Page("index.xmls", "who=you"));
        }

        [Fact]
        public void PluginTagLoadsItsAssemblyAndSetsTheVariable()
        {
            Assert.Equal("yes", Site.Page("pay.xmls"));
        }
    }
}
