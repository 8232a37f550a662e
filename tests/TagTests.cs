/*
 * Runs tag scripts of the test shell through Site.Run and checks VarTable, OutMap and the output
 * for the table and row, datetime, math, verify, html and utility tags. Tests named for an error
 * code run another function of the same file and look only for that code. The table-saving test
 * runs two functions on one shell and edits the loaded DataTable between them, so the save
 * function works on that edited table.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace XMLS.Tests
{
    /// <summary>Table, row, datetime, math, verify, html and utility tags.</summary>
    public class TagTests
    {
        [Fact]
        public void TableAndRowMethods()
        {
            XMLSShell shell = Site.Run("table.xmls");
            Assert.Equal(3, shell.VarTable["count"]);
            Assert.Equal("Bob", shell.VarTable["second"]);
            Assert.Equal("Bob=25;Cy=41;", shell.VarTable["list"]);
            Assert.Equal("Ann:31 Bob:26 ", shell.VarTable["each"]);
            Assert.Equal("41", shell.VarTable["age"]);
            Assert.Equal("Cy", shell.Instance.OutMap["name"]);
            Assert.Equal("Cy is 41", shell.VarTable["text"]);
        }

        [Fact]
        public void TableRowOutOfRangeAndRowOfAnotherTypeAreError3()
        {
            Assert.Contains("Error Code:(3)", Site.Run("table.xmls", function: "badIndex").Output());
            Assert.Contains("Error Code:(3)", Site.Run("table.xmls", function: "notARow").Output());
        }

        [Fact]
        public void DatetimeMethods()
        {
            XMLSShell shell = Site.Run("datetime.xmls");
            // d matches the parts the script reads back, and each add below is checked against it.
            DateTime d = new DateTime(2024, 1, 31, 10, 20, 30, 250);
            // now only has to lie within a minute of the test's clock.
            Assert.True(DateTime.Now - (DateTime)shell.VarTable["now"] < TimeSpan.FromMinutes(1));
            Assert.Equal("2024-01-31 10:20", shell.VarTable["text"]);
            Assert.Equal(new object[] { 2024, 1, 31, 10, 20, 30, 250 }, new[] { "year", "month", "day", "hour", "minute", "second", "ms" }.Select(k => shell.VarTable[k]));
            Assert.Equal(d.AddYears(1), shell.VarTable["nextYear"]);
            // Adding a month to the 31st lands on the 29th, the last day of February in that leap
            // year, because DateTime.AddMonths clamps the day to the end of the month.
            Assert.Equal(new DateTime(2024, 2, 29, 10, 20, 30, 250), shell.VarTable["nextMonth"]);
            Assert.Equal(d.AddDays(2), shell.VarTable["later"]);
            Assert.Equal(d.AddHours(2), shell.VarTable["h"]);
            Assert.Equal(d.AddMinutes(2), shell.VarTable["mi"]);
            Assert.Equal(d.AddSeconds(2), shell.VarTable["s"]);
            Assert.Equal(d.AddMilliseconds(2), shell.VarTable["msl"]);
            Assert.Equal(TimeSpan.FromDays(2), shell.VarTable["span"]);
            // A two-day span in each unit: 2 days, 2 times 24 gives 48 hours, times 60 gives 2880
            // minutes, times 60 gives 172800 seconds, and times 1000 gives the milliseconds.
            Assert.Equal(new object[] { 2.0, 48.0, 2880.0, 172800.0, 172800000.0 }, new[] { "days", "hours", "minutes", "seconds", "millis" }.Select(k => shell.VarTable[k]));
        }

        [Fact]
        public void DatetimeOfTextThatIsNoDateIsError4()
        {
            Assert.Contains("Error Code:(4)", Site.Run("datetime.xmls", function: "notADate").Output());
        }

        [Fact]
        public void MathEvalRoundAndRand()
        {
            XMLSShell shell = Site.Run("math.xmls");
            // Convert.ToInt32 keeps the check independent of the numeric type the evaluator
            // returns.
            Assert.Equal(14, Convert.ToInt32(shell.VarTable["sum"]));
            Assert.Equal(2.7, shell.VarTable["round"]);
            // InRange includes both ends, so 5 and 9 both pass.
            Assert.InRange((int)shell.VarTable["rand"], 5, 9);
            Assert.Contains("Error Code:(3)", Site.Run("math.xmls", function: "roundText").Output());
        }

        [Fact]
        public void VerifyChecksStopAtTheFirstFailureWithItsMessage()
        {
            XMLSShell shell = Site.Run("verify.xmls");
            // flag holds the first failed check's message, and only the date check's text reaches
            // the output.
            Assert.Equal("not a number", shell.VarTable["flag"]);
            Assert.Equal("Date is not a date.", shell.Output());
        }

        [Fact]
        public void VerifyRuleSetNamesTheFailingField()
        {
            Assert.Equal("Age is not a number.", Site.Run("verify.xmls", function: "rules").Output());
            string passed = Site.Run("verify.xmls", function: "passes").Output();
            Assert.DoesNotContain("number", passed);
            Assert.DoesNotContain("is not a date", passed);
            // The passing run writes no check message but still reports error code 1.
            Assert.Contains("Error Code:(1)", passed);
            Assert.Contains("Error Code:(3)", Site.Run("verify.xmls", function: "noRules").Output());
        }

        [Fact]
        public void HtmlBuilders()
        {
            XMLSShell shell = Site.Run("html.xmls");
            // Attribute values are HTML-encoded, so the quote in the value becomes &quot;.
            Assert.Equal("<input type=\"text\" name=\"q\" value=\"a&quot;b\" size=\"5\"/>", shell.VarTable["text"]);
            Assert.Equal("<input type=\"password\" name=\"pw\"/>", shell.VarTable["pw"]);
            Assert.Equal("<input type=\"hidden\" name=\"h\" value=\"1\"/>", shell.VarTable["hidden"]);
            Assert.Equal("<input type=\"submit\" value=\"Go\"/>", shell.VarTable["submit"]);
            Assert.Equal("<input type=\"button\" value=\"B\"/>", shell.VarTable["button"]);
            Assert.Equal("<input type=\"radio\" name=\"r\" value=\"1\" checked=\"checked\"/>", shell.VarTable["radio"]);
            Assert.Equal("<input type=\"checkbox\" name=\"c\" value=\"1\"/>", shell.VarTable["check"]);
            // Both options that carry the chosen value are marked selected, whether they come from
            // a table row or a fixed item.
            Assert.Equal("<select name=\"s\" class=\"c\" ><option value=\"0\">none</option><option value=\"Ann\">30</option><option value=\"Bob\" selected=\"selected\">25</option><option value=\"Cy\">41</option><option value=\"1\">One</option><option value=\"Cy\">Cy</option><option value=\"Bob\" selected=\"selected\">Bob</option></select>", shell.VarTable["select"]);
            Assert.Equal("<p><input type=\"text\" name=\"n\"/> Name</p>", shell.VarTable["formatted"]);
            Assert.Equal("<form><input type=\"hidden\" name=\"id\" value=\"7\"/><input type=\"checkbox\" name=\"ok\" value=\"y\"/>", shell.VarTable["form"]);
            Assert.Contains("href=", (string)shell.VarTable["link"]);
            Assert.Equal("<input type=\"image\" style=\"s\" name=\"img\" value=\"Go\" src=\"i.png\"/>", shell.VarTable["image"]);
            Assert.Equal("<a href=\"a&quot;b\">Link</a>", shell.VarTable["quoted"]);
            Assert.Equal("<a href=\"https://x.org/p\"/>", Site.Run("sub/index.xmls", function: "secure").VarTable["secure"]);
            // The text area encodes < as &lt; in its content.
            Assert.Contains("x &lt; y", (string)shell.VarTable["area"]);
        }

        [Fact]
        public void UtilityEncryptsAndDecrypts()
        {
            XMLSShell shell = Site.Run("utility.xmls");
            // Only checks that the hidden value differs from the input and that it decrypts back
            // to it.
            Assert.NotEqual("pay 10", shell.VarTable["hidden"]);
            Assert.Equal("pay 10", shell.VarTable["plain"]);
        }

        [Fact]
        public void UtilityLoadsChangesSavesAndReloadsATable()
        {
            // Works on a copy, so saving never alters the people.table.config fixture.
            File.Copy(Site.PathOf("people.table.config"), Site.PathOf("copy.table.config"), true);
            XMLSShell shell = Site.Run("utility.xmls", function: "load");
            ((DataTable)shell.VarTable["t"]).Rows[1]["age"] = "26";
            // The save function runs on the same shell, so it sees t with the age changed to 26
            // and reloads the saved table into again.
            shell.ParseXml(shell.Instance.Function["save"].Node);
            Assert.Equal(true, shell.VarTable["saved"]);
            DataTable again = (DataTable)shell.VarTable["again"];
            Assert.Equal(3, again.Rows.Count);
            Assert.Equal("26", again.Rows[1]["age"]);
        }

        [Fact]
        public void UtilityErrors()
        {
            Assert.Contains("Error Code:(3)", Site.Run("utility.xmls", function: "wrongType").Output());
            // A missing file gives code 2, and a variable of the wrong type gives code 3.
            Assert.Contains("Error Code:(2)", Site.Run("utility.xmls", function: "missingFile").Output());
            XMLSShell shortKey = Site.Run("utility.xmls", function: "shortKey");
            Assert.Contains("Error Code:(4)", shortKey.Output());
            // The shortKey function reports code 4 and leaves hidden unassigned.
            Assert.False(shortKey.VarTable.ContainsKey("hidden"));
        }
    }
}
