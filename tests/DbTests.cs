/*
 * Runs functions of db.xmls against a TdsServer on a loopback port and checks what they leave in
 * VarTable, in the output, or in the database itself. The constructor starts the server once per
 * run, under a lock, and writes the test shell's connection file so the "default" connection
 * reaches that server. Each test then starts its own request through Site, so every test gets a
 * fresh HttpContext.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using SqlServerStandIn;
using Xunit;

namespace XMLS.Tests
{
    /// <summary>
    /// The db tag and XMLSIDb.ExecuteProcedure on SQL Server, through the stand-in started on a
    /// free loopback port, which the test shell's data/connection.table.config names.
    /// </summary>
    public class DbTests
    {
        /// <summary>
        /// Shared across instances; the null check in the constructor means one server and one
        /// database file for the whole run.
        /// </summary>
        static TdsServer server;

        public DbTests()
        {
            Site.Request(null);
            // The lock makes the null check and the creation a single step, so constructors
            // running in parallel start only one server.
            lock (typeof(DbTests))
            {
                if (server == null)
                {
                    // Port 0 leaves the port to the server, and the code below reads it back from
                    // server.Port; the GUID keeps this database file apart from other runs.
                    server = new TdsServer(0, Path.Combine(Path.GetTempPath(), "xmls-tests-" + Guid.NewGuid() + ".db"));
                    server.Start();
                    string data = AppDomain.CurrentDomain.BaseDirectory + "xmls/test/data/";
                    Directory.CreateDirectory(data);
                    // Written once, after the server has its port and before any test opens
                    // "default"; the MSSql type asserted below follows from the SqlClient provider
                    // name written here.
                    File.WriteAllText(data + "connection.table.config", "<table><rows><row><connectionName>default</connectionName>"
                        + "<connectionStrings>Data Source=127.0.0.1," + server.Port + ";Initial Catalog=xmls;User ID=sa;Password=x</connectionStrings>"
                        + "<providerName>System.Data.SqlClient</providerName></row></rows></table>");
                }
            }
        }

        [Fact]
        public void QueriesReturnTablesRowsMapsAndValues()
        {
            XMLSShell shell = Site.Run("db.xmls", function: "query");
            DataTable t = (DataTable)shell.VarTable["t"];
            Assert.Equal(new[] { "apple", "pear" }, t.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            // These checks pin the column types: price is a double, picked is a DateTime or DBNull
            // when empty, and the count in n is a long.
            Assert.Equal(1.5, t.Rows[0]["price"]);
            Assert.Equal(new DateTime(2024, 1, 5, 8, 30, 0), t.Rows[0]["picked"]);
            Assert.Equal(DBNull.Value, t.Rows[1]["picked"]);
            Assert.Equal("pear", ((DataRow)shell.VarTable["row"])["name"]);
            Assert.Null(shell.VarTable["none"]);
            Assert.Equal("plum", ((Hashtable)shell.VarTable["map"])["name"]);
            Assert.Equal(3L, shell.VarTable["n"]);
            Assert.Equal(2, shell.VarTable["c"]);
            Assert.Equal(3, shell.VarTable["inserted"]);
            Assert.Equal("MSSql", shell.VarTable["type"]);
            Assert.Equal("apple", shell.VarTable["viaConn"]);
        }

        [Fact]
        public void InsertUpdateAndDeleteFromMapsWithVerifyRules()
        {
            XMLSShell shell = Site.Run("db.xmls", function: "change");
            // Each of the seven statements must report one affected row; the keys and the expected
            // values line up by position.
            Assert.Equal(new object[] { 1, 1, 1, 1, 1, 1, 1 }, new[] { "ins", "ins2", "ins3", "upd", "del", "delByDate", "nq" }.Select(k => shell.VarTable[k]));
            // Single fails unless exactly one row is left, and that row's name shows the
            // apostrophe survived being doubled in the SQL.
            DataRow row = ((DataTable)shell.VarTable["t"]).Rows.Cast<DataRow>().Single();
            Assert.Equal("it's", row["name"]);
            Assert.Equal(8L, row["qty"]);
        }

        [Fact]
        public void NumRuleValuesMustBeNumbersAndDateQuotesAreDoubled()
        {
            XMLSShell shell = Site.Run("db.xmls", function: "unsafe");
            Assert.Equal(1, shell.VarTable["ins"]);
            Assert.Contains("Error Code:(4)", shell.Output());
            // Counted directly through XMLSDbFactory: one row in box means the refused statement
            // inserted nothing.
            Assert.Equal(1L, XMLSDbFactory.GetDb(Site.Shell, "default").ExecuteScalar("select count(*) from box"));
        }

        [Fact]
        public void ParseSqlFillsVariablesKeepsQuotedValuesAndRefusesOtherThanNumbersUnquoted()
        {
            Site.Request(null);
            XMLSShell shell = new XMLSShell(new XMLSEngine(), Site.Shell);
            shell.VarTable["n"] = "3";
            shell.VarTable["s"] = "it's";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<root><db/></root>");
            // Trace: a<>5 and the quoted literals stay as written; @n has no rule and goes in bare
            // as 3; @s falls under the text rule for d and becomes 'it''s'.
            string sql = "select * from t where a<>5 and b='x y' and c=@n and d=@s and e='it''s ok'";
            Assert.Equal(XMLSRun.Continue, XMLSTextParse.ParseSql(shell, doc.DocumentElement.FirstChild, ref sql, new XMLSVerify("d(text);e(text)")));
            Assert.Equal("select * from t where a<>5 and b='x y' and c=3 and d='it''s' and e='it''s ok'", sql);
            // With text after the number and no rules, ParseSql returns Error and writes code 4
            // instead of building the SQL.
            shell.VarTable["n"] = "3 or 1=1";
            sql = "delete from t where c=@n";
            Assert.Equal(XMLSRun.Error, XMLSTextParse.ParseSql(shell, doc.DocumentElement.FirstChild, ref sql, null));
            Assert.Contains("Error Code:(4)", shell.Output());
        }

        [Fact]
        public void FailedTransactionRollsBack()
        {
            XMLSShell shell = null;
            Exception e = Assert.Throws<Exception>(() => shell = Site.Run("db.xmls", function: "transaction"));
            Assert.Contains("insert into nosuch values(1)", e.Message);
            // A fresh run must still total 30, so nothing from the failed transaction may remain.
            Assert.Equal(30L, Site.Run("db.xmls", function: "sum").VarTable["sum"]);
        }

        [Fact]
        public void PagedSelectGivesTheSecondPage()
        {
            XMLSShell shell = Site.Run("db.xmls", function: "page");
            Assert.Equal(new[] { "d", "e", "f" }, ((DataTable)shell.VarTable["page"]).Rows.Cast<DataRow>().Select(r => (string)r["label"]));
            Assert.Equal(new[] { "g", "f" }, ((DataTable)shell.VarTable["all"]).Rows.Cast<DataRow>().Select(r => (string)r["label"]));
        }

        [Fact]
        public void StoredProcedureRunsWithSqlParams()
        {
            Site.Run("db.xmls", function: "query");
            XMLSIDb db = XMLSDbFactory.GetDb(Site.Shell, "default");
            db.ExecuteNonQuery("create procedure addFruit @name nvarchar(50), @price float as insert into fruit(name, price) values(@name, @price)");
            SqlParams p = new SqlParams();
            p.AddInParam("@name", SqlDataType.NVarChar, 50, "kiwi");
            p.AddInParam("@price", SqlDataType.Float, 0, 3.5);
            Assert.Equal(0, db.ExecuteProcedure("addFruit", p));
            Assert.Equal(3.5, db.ExecuteScalar("select price from fruit where name='kiwi'"));
            // A missing procedure comes back as SqlClient's SqlException, whereas SQL errors
            // raised by a script come back as a plain Exception.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => db.ExecuteProcedure("noSuchProcedure", new SqlParams()));
        }

        [Fact]
        public void BadSqlThrowsWithTheSqlText()
        {
            Exception e = Assert.Throws<Exception>(() => Site.Run("db.xmls", function: "badSql"));
            Assert.Contains("no such table: nosuch", e.Message);
            Assert.EndsWith("select * from nosuch", e.Message);
        }
    }
}
