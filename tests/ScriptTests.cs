/*
 * Runs script files of the test shell through Site.Run and checks the output, the shell's VarTable
 * and OutMap, and the response on HttpContext.Current. Site.Run starts a new request for each test
 * from the query, form and cookie it is given, so the response settings read here belong to that
 * run. Tests named for an error code run a separate function and look only for that code.
 */
using System;
using System.Collections;
using System.Web;
using Xunit;

namespace XMLS.Tests
{
    /// <summary>Flow, calls, variables, and the request, response, string, map and array tags.</summary>
    public class ScriptTests
    {
        [Fact]
        public void IfAndSwitchTakeTheirBranches()
        {
            // One expected string covers the letters written by every branch taken, in the order
            // they were written.
            Assert.Equal("abcdefghijk", Site.Run("flow.xmls").Output());
        }

        [Fact]
        public void ForLoopsBreakReturnAndEnd()
        {
            Assert.Equal("01212321100247" + "0189|in subafter call|", Site.Run("loops.xmls").Output());
        }

        [Fact]
        public void CallAndIncludeHandBackResults()
        {
            XMLSShell shell = Site.Run("call.xmls");
            // Compared as text through Convert.ToString, so the check holds whether the script
            // stores a number or a string.
            Assert.Equal("5", Convert.ToString(shell.VarTable["sum"]));
            // local is absent from the caller's table, while shared holds the value the sub wrote.
            Assert.False(shell.VarTable.ContainsKey("local"));
            Assert.Equal("from sub", shell.VarTable["shared"]);
            Assert.Equal("4", Convert.ToString(shell.VarTable["doubled"]));
            Assert.Equal("yes", shell.VarTable["marked"]);
        }

        [Fact]
        public void CallWithTheWrongNumberOfVarsIsError8()
        {
            Assert.Contains("Error Code:(8)", Site.Run("call.xmls", function: "mismatch").Output());
        }

        [Fact]
        public void CallOfAFailingFunctionStopsTheCaller()
        {
            XMLSShell shell = Site.Run("call.xmls", function: "failing");
            Assert.Contains("Error Code:(1)", shell.Output());
            // after is not set, so the caller stops once the called function fails.
            Assert.False(shell.VarTable.ContainsKey("after"));
        }

        [Fact]
        public void VarConvertsToItsType()
        {
            XMLSShell shell = Site.Run("vars.xmls");
            Assert.Equal("text", shell.VarTable["s"]);
            Assert.Equal(42, shell.VarTable["n"]);
            Assert.Equal(new DateTime(2024, 1, 5, 10, 20, 30), shell.VarTable["d"]);
            Assert.Equal(2.5, shell.VarTable["f"]);
            Assert.Equal(VerifyType.Num, ((XMLSVerify)shell.VarTable["v"]).GetVerifyField("age").Type);
            Assert.True(shell.VarTable["t"] is XMLSTextParse);
            Assert.Equal("42", shell.VarTable["copy"]);
            // The same run also writes error code 4, while the variables above still hold their
            // values.
            Assert.Contains("Error Code:(4)", shell.Output());
        }

        [Fact]
        public void RequestReadsQueryFormSessionAndCookies()
        {
            // The query, form and cookie values go into the request that Site.Request builds,
            // before the script reads them.
            XMLSShell shell = Site.Run("request.xmls", query: "q=hi", form: "p=posted", cookie: "c=crumb");
            Assert.Equal("hi", shell.VarTable["q"]);
            // Missing keys fall back to the defaults the script gives, both for single values and
            // inside the qs and ps maps.
            Assert.Equal("fallback", shell.VarTable["missing"]);
            Assert.Equal("dflt", ((Hashtable)shell.VarTable["qs"])["none"]);
            Assert.Equal("posted", shell.VarTable["p"]);
            Assert.Equal("pdflt", ((Hashtable)shell.VarTable["ps"])["none"]);
            // The session value read back equals the query value hi.
            Assert.Equal("hi", shell.VarTable["user"]);
            Assert.Equal("crumb", shell.VarTable["c"]);
            Assert.Equal("cookie value", HttpContext.Current.Response.Cookies["out"].Value);
            // The URL includes the query string the request was built with.
            Assert.Equal("http://localhost/Default.aspx?q=hi", shell.VarTable["url"]);
        }

        [Fact]
        public void ResponseWritesOutsAndPuts()
        {
            XMLSShell shell = Site.Run("response.xmls");
            // The same text appears raw, HTML-encoded and URL-encoded, then from a file; the
            // OutMap entries hold named outputs instead of going to the buffer.
            Assert.Equal("[Ann & Bob] Ann & Bob Ann &amp; Bob a+b%26c<b>Ann & Bob</b>\n", shell.Output());
            Assert.Equal("Ann & Bob", shell.Instance.OutMap["title"]);
            Assert.Equal("Hi Ann & Bob", shell.Instance.OutMap["inner"]);
            Assert.Equal("<b>Ann & Bob</b>\n", shell.Instance.OutMap["fromFile"]);
            Assert.Equal("to Ann & Bob", shell.VarTable["put"]);
            Assert.Equal("text/plain", HttpContext.Current.Response.ContentType);
        }

        [Fact]
        public void ResponseRedirectsToTheScriptsWebPath()
        {
            try
            {
                // Any exception from the redirect is swallowed, since only the location it sets on
                // the response is checked.
                Site.Run("response.xmls", function: "redirect");
            }
            catch (Exception)
            {
            }
            // The relative script name is rewritten so that it goes through Default.aspx?xmls=.
            Assert.Equal("/Default.aspx?xmls=other.xmls", HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void StringMethods()
        {
            XMLSShell shell = Site.Run("string.xmls");
            Assert.Equal("Hello, World!Hello, World", shell.VarTable["ap"]);
            Assert.Equal(7, shell.VarTable["idx"]);
            Assert.Equal(-1, shell.VarTable["none"]);
            Assert.Equal("Hello, XMLS", shell.VarTable["rep"]);
            Assert.Equal("Wor", shell.VarTable["sub"]);
            Assert.Equal("World", shell.VarTable["rest"]);
            Assert.Equal(new ArrayList { "Hello", "", "World" }, (ArrayList)shell.VarTable["parts"]);
            Assert.Equal("[Hello, World]", shell.VarTable["fmt"]);
            Assert.Equal(12, shell.VarTable["len"]);
        }

        [Fact]
        public void SubstringOutOfRangeIsError3()
        {
            Assert.Contains("Error Code:(3)", Site.Run("string.xmls", function: "outOfRange").Output());
        }

        [Fact]
        public void MapMethodsAndItsFile()
        {
            XMLSShell shell = Site.Run("map.xmls");
            Assert.Equal("1", shell.VarTable["a"]);
            Assert.Equal("1/b is 1", shell.VarTable["fmt"]);
            Assert.Equal("b is 1", shell.Instance.OutMap["b"]);
            // keys is an ArrayList of the map's two keys, and mc counts the same two entries.
            Assert.Equal(2, ((ArrayList)shell.VarTable["keys"]).Count);
            Assert.Equal(2, shell.VarTable["mc"]);
            Hashtable loaded = (Hashtable)shell.VarTable["loaded"];
            Assert.Equal("b is 1", loaded["b"]);
            // The map read back from its file has b but not gone, and m ends up empty.
            Assert.False(loaded.ContainsKey("gone"));
            Assert.Empty((Hashtable)shell.VarTable["m"]);
        }

        [Fact]
        public void MapOnAVariableOfAnotherTypeIsError3()
        {
            Assert.Contains("Error Code:(3)", Site.Run("map.xmls", function: "wrongType").Output());
        }

        [Fact]
        public void ArrayMethods()
        {
            XMLSShell shell = Site.Run("array.xmls");
            Assert.Equal("Y", shell.VarTable["first"]);
            Assert.Equal(2, shell.VarTable["count"]);
            Assert.Equal(0, shell.VarTable["bcount"]);
        }

        [Fact]
        public void ArrayIndexOutOfRangeIsError3()
        {
            Assert.Contains("Error Code:(3)", Site.Run("array.xmls", function: "outOfRange").Output());
        }
    }
}
