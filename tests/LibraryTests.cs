/*
 * Calls the engine's helpers directly, as a library caller would: map files, text files and paths,
 * SQL value quoting and verify rules, and the per-shell connection lists of XMLSDbFactory. The
 * constructor starts a request for each test, so HttpContext exists and XMLSGlobal has been
 * started before any helper builds a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace XMLS.Tests
{
    /// <summary>The engine's classes as a library caller uses them.</summary>
    public class LibraryTests
    {
        public LibraryTests()
        {
            Site.Request(null);
        }

        [Fact]
        public void MapFileSavesLoadsAndSetsKeys()
        {
            string path = Site.PathOf("lib.map.config");
            // Deleted first so the test starts without the file; SetKeyValue on the missing file
            // returns false, and GetValue on it returns null.
            File.Delete(path);
            Assert.False(XMLSMapFile.SetKeyValue(path, "a", "1"));
            XMLSMapFile map = new XMLSMapFile(path);
            Assert.Null(map.GetValue("a"));
            map.SetValue("a", "1");
            map.SetValue("b", "2");
            map.Save(path);
            Assert.Equal("2", new XMLSMapFile(path).GetValue("b"));
            // SetKeyValue returns true both when it changes key a and when it adds the new key c.
            Assert.True(XMLSMapFile.SetKeyValue(path, "a", "one"));
            Assert.True(XMLSMapFile.SetKeyValue(path, "c", "3"));
            Assert.Equal("one", XMLSMapFile.GetKeyValue(path, "a"));
            Assert.Equal("3", XMLSMapFile.GetKeyValue(path, "c"));
            Assert.Equal("dflt", XMLSMapFile.GetKeyValue(path, "z", "dflt"));
            Hashtable attributes = new Hashtable();
            // The ref overload also fills in the entry's attributes, where name holds the key.
            Assert.Equal("2", XMLSMapFile.GetKeyValue(path, "b", ref attributes));
            Assert.Equal("b", attributes["name"]);
        }

        [Fact]
        public void TextFilesKeepTheirEncoding()
        {
            string path = Site.PathOf("text.txt");
            string text = "héllo wörld";
            XMLSFile.SaveTextFile(path, "utf-16", ref text);
            // UTF-16 is written little-endian, with its FF FE byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { File.ReadAllBytes(path)[0], File.ReadAllBytes(path)[1] });
            string read;
            // With a null encoding, the reader picks UTF-16 or UTF-8 from the byte order mark.
            XMLSFile.OpenTextFile(path, null, out read);
            Assert.Equal(text, read);
            // The preamble is written on its own and the text is appended without one, giving
            // UTF-8 with exactly one mark.
            File.WriteAllBytes(path, new UTF8Encoding(true).GetPreamble());
            File.AppendAllText(path, text, new UTF8Encoding(false));
            XMLSFile.OpenTextFile(path, null, out read);
            Assert.Equal(text, read);
            File.WriteAllText(path, text, Encoding.GetEncoding("iso-8859-1"));
            // Latin-1 text has no mark, so its encoding is named explicitly.
            XMLSFile.OpenTextFile(path, "iso-8859-1", out read);
            Assert.Equal(text, read);
        }

        [Fact]
        public void FoldersAndPaths()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory + "made/a/b";
            XMLSFile.CreateFolder(folder);
            Assert.True(Directory.Exists(folder));
            // Disk paths join the engine directory, the shell and the file with backslashes after
            // BaseDirectory, while the web path uses forward slashes from the site root.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "xmls\\test\\x.html", XMLSFile.GetShellFilePath("test", "x.html"));
            Assert.Equal("/xmls/test/x.html", XMLSFile.GetShellWebFilePath("test", "x.html"));
            Assert.Equal(XMLSFile.GetShellFilePath("test", ""), XMLSFile.GetShellPath("test"));
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "data\\a.config", XMLSFile.GetMapPath("data/a.config"));
        }

        [Fact]
        public void SqlValuesQuoteByTypeAndDatabase()
        {
            Assert.Equal("'it''s'", XMLSSqlHelp.GetSqlValue("it's", "string", "sql", "plain"));
            // The like form wraps the value in percent signs and adds a trailing space.
            Assert.Equal("'%it''s%' ", XMLSSqlHelp.GetSqlValue("it's", "string", "sql", "plain", "like"));
            Assert.Equal("'2024-01-05'", XMLSSqlHelp.GetSqlValue("2024-01-05", "datetime", "sql", "plain"));
            // Dates are quoted with ' for SQL Server and with # for Access.
            Assert.Equal("#2024-01-05#", XMLSSqlHelp.GetSqlValue("2024-01-05", "datetime", "access", "plain"));
            Assert.Equal("-1.5", XMLSSqlHelp.GetSqlValue("-1.5", "numeric", "sql", "plain"));
            // A numeric value with anything beyond the number throws FormatException instead of
            // being quoted.
            Assert.Throws<FormatException>(() => XMLSSqlHelp.GetSqlValue("1; drop table x", "numeric", "sql", "plain"));
            Assert.Throws<FormatException>(() => XMLSSqlHelp.GetSqlValue("2024#", "datetime", "access", "plain", "="));
            Assert.Equal("SELECT a FROM t WHERE b=1 ORDER BY a", XMLSSqlHelp.SelectConditionOrder("t", "a", "b=1", "a"));

            // Rules are field(type) pairs split by semicolons; the provider name decides how dates
            // are quoted, and a var field passes its text as it is.
            XMLSVerify verify = new XMLSVerify("name(text);n(num);d(date);v(var)");
            XMLSDbProvider sql = new XMLSDbProvider("s", "", "System.Data.SqlClient");
            XMLSDbProvider oleDb = new XMLSDbProvider("o", "", "System.Data.OleDb");
            Assert.Equal("'it''s'", verify.GetVerifyFieldSqlValue("name", "it's", sql));
            Assert.Equal("'2024-01-05'", verify.GetVerifyFieldSqlValue("d", "2024-01-05", sql));
            Assert.Equal("#2024-01-05#", verify.GetVerifyFieldSqlValue("d", "2024-01-05", oleDb));
            Assert.Equal("getdate()", verify.GetVerifyFieldSqlValue("v", "getdate()", sql));
            Assert.Throws<FormatException>(() => verify.GetVerifyFieldSqlValue("n", "1 or 1=1", sql));
        }

        [Fact]
        public void ConnectionListFromFileAndItsChanges()
        {
            Dictionary<string, XMLSDbProvider> list = XMLSDbFactory.GetConnectionFromFile("plain");
            // A relative Data Source is expanded to the shell's data folder, while one with a
            // leading slash is appended to BaseDirectory.
            Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + AppDomain.CurrentDomain.BaseDirectory + "xmls\\plain\\data\\shop.mdb;Persist Security Info=False", list["access"].ConnectionStrings);
            Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + AppDomain.CurrentDomain.BaseDirectory + "/db/shop.mdb", list["absolute"].ConnectionStrings);
            Assert.Equal(XMLSDbType.OleDb, list["access"].DbType);
            Assert.Equal(XMLSDbType.MSSql, list["sql"].DbType);
            Assert.Equal(XMLSDbType.OleDb, XMLSDbFactory.GetDb("plain", "access").GetDbType());

            // Add, SetAt and Remove change the static list for the plain shell, so the test
            // removes extra again before it ends.
            XMLSDbFactory.Add("plain", new XMLSDbProvider("extra", "one", "System.Data.SqlClient"));
            Assert.Equal("one", XMLSDbFactory.GetAt("plain", "extra").ConnectionStrings);
            XMLSDbFactory.SetAt("plain", new XMLSDbProvider("extra", "two", "System.Data.SqlClient"));
            Assert.Equal("two", XMLSDbFactory.GetAt("plain", "extra").ConnectionStrings);
            XMLSDbFactory.Remove("plain", "extra");
            Assert.Throws<KeyNotFoundException>(() => XMLSDbFactory.GetAt("plain", "extra"));
        }
    }
}
