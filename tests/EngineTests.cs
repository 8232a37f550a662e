/*
 * Renders pages and runs scripts of the test shell through Site, covering page choice, templates,
 * the settings that XMLSGlobal.Start reads, script caching and Restart, error pages and a plug-in
 * tag. Every test starts a new request, but XMLSGlobal's settings are static and shared, so
 * RestartDropsCachedScripts puts CacheTime back to 5 in a finally block.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace XMLS.Tests
{
    /// <summary>Pages, templates, start and restart, error pages and plug-in tags.</summary>
    public class EngineTests
    {
        [Fact]
        public void ScriptPageRunsMain()
        {
            Assert.Equal("hello you", Site.Page("index.xmls", "who=you"));
        }

        [Fact]
        public void PageChoiceByName()
        {
            Assert.Equal("hello world", Site.Page(null));
            Assert.Equal("plain page", Site.Page(null, shell: "plain"));
            Assert.Equal("in sub", Site.Page("sub"));
            // Names that climb out of the shell folder with .. give empty output, with or without
            // a leading folder.
            Assert.Equal("", Site.Page("../test/index.xmls"));
            Assert.Equal("", Site.Page("sub/ ../../test/index.xmls"));
        }

        [Fact]
        public void TemplateFillsFieldsRunsFunctionsIncludesFilesAndRewritesLinks()
        {
            // One string checks, in order, the raw, HTML-encoded and URL-encoded field, the line
            // break, a function, an include and link rewriting: relative pages go through
            // Default.aspx?xmls=, images go to the shell's web folder, and the other links stay as
            // they were.
            Assert.Equal("a b&c|/xmls/test/|/Default.aspx|tpl.html|a b&amp;c|a+b%26c|a<br/>b|hi Ann|included inc.txt|"
                + "<a href=\"/Default.aspx?xmls=next.html\">n</a><img src=\"/xmls/test/img/a.png\"/><a href=\"raw.html\">r</a><a href=\"/abs\">a</a><a href=\"/Default.aspx?xmls=up.html\">u</a>",
                Site.Page("tpl.xmls"));
            Assert.Equal("<a href=\"/Default.aspx?xmls=x.html\">x</a><img src=\"/xmls/i.png\"/>", Site.Page("sub/deep.html"));
            Assert.Equal("included inc.txt", Site.Page("inc.txt"));
        }

        [Fact]
        public void StartReadsTheSettings()
        {
            Site.Request(null);
            XMLSGlobal.Start();
            Assert.Equal("xmls", XMLSGlobal.Directory);
            Assert.Equal("home", XMLSGlobal.StartShell);
            Assert.Equal(5, XMLSGlobal.CacheTime);
        }

        [Fact]
        public void RestartDropsCachedScripts()
        {
            string script = "<root><function name=\"main\"><response method=\"write\" value=\"{0}\"/></function></root>";
            Site.Request(null);
            File.WriteAllText(Site.PathOf("cached.xmls.config"), string.Format(script, "one"));
            Assert.Equal("one", Site.Page("cached.xmls"));
            File.WriteAllText(Site.PathOf("cached.xmls.config"), string.Format(script, "two"));
            // The file has changed, but the cached script still writes one; Restart on the next
            // line drops it from the cache.
            Assert.Equal("one", Site.Page("cached.xmls"));
            XMLSGlobal.Restart();
            Assert.Equal("two", Site.Page("cached.xmls"));
            // With a cache time of -1, the edit below shows up on the very next request.
            SetCacheTime(-1);
            try
            {
                File.WriteAllText(Site.PathOf("cached.xmls.config"), string.Format(script, "three"));
                Assert.Equal("three", Site.Page("cached.xmls"));
            }
            finally
            {
                // Restored because CacheTime is static and StartReadsTheSettings expects 5.
                SetCacheTime(5);
            }
        }

        // Kept apart so that Mono compiles the use of XMLSGlobal only after the request is set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SetCacheTime(int seconds)
        {
            XMLSGlobal.CacheTime = seconds;
        }

        [Fact]
        public void ErrorPagesShowTheCodeAndItsMessage()
        {
            string page = Site.Page("errors.xmls");
            // Output written before the error stays, and the error page is appended after it.
            Assert.StartsWith("before<html><title>Error</title>", page);
            Assert.Contains("Error Code:(9)<br/><span style=\"color:blue;font-size:12px;\">Unknown tag.</span>", page);
            Assert.EndsWith("</body></html>", page);
            Assert.Contains("Error Code:(1)<br/><span style=\"color:blue;font-size:12px;\">The variable or value doesn't exist.</span>", Site.Run("errors.xmls", function: "missingVariable").Output());
            Assert.Contains("Error Code:(1)", Site.Run("errors.xmls", function: "missingSrc").Output());
            Assert.Contains("Unknown tag in the plain shell.", Site.Page("errors.xmls", shell: "plain"));
            // A script file that doesn't exist gives error code 0.
            Assert.Contains("Error Code:(0)", Site.Page("none.xmls"));
        }

        [Fact]
        public void PluginTagLoadsItsAssemblyAndSetsTheVariable()
        {
            Assert.Equal("yes", Site.Page("pay.xmls"));
        }
    }
}
