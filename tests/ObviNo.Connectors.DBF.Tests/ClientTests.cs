/*
 * Tests Client and DbfHelper against a fresh database from ProData.Create in each test. They cover
 * table export as XML, order numbering, typed inserts, refused updates and tracing. The assembly
 * attribute makes xUnit run the test classes one after another instead of in parallel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObviNo.Connectors.DBF.Tests
{
    public class ClientTests
    {
        [Fact]
        public void BothHelpersGiveATableAsXml()
        {
            var system = ProData.Create();
            var helper = new DbfHelper();
            helper.Connect(system);

            string xml = new Client(system).XmlDocumentTable("icitem");
            var records = XDocument.Parse(xml).Root.Elements("Record").ToList();
            Assert.Equal(2, records.Count);
            Assert.Equal("BOX", records[1].Elements("Field").Single(field => (string)field.Attribute("name") == "sunmsid").Attribute("value").Value);
            Assert.Equal(xml, helper.xmlDocumentTable("icitem"));
        }

        [Fact]
        public void BothHelpersFailOnATableTheyCannotRead()
        {
            var system = ProData.Create();
            var helper = new DbfHelper();
            helper.Connect(system);
            // Reading "soaddr" fails once soaddr01 is dropped, so both helpers look the table up
            // under that name.
            ProData.Query(system, "DROP TABLE soaddr01");

            Assert.ThrowsAny<Exception>(() => new Client(system).XmlDocumentTable("soaddr"));
            Assert.ThrowsAny<Exception>(() => helper.xmlDocumentTable("soaddr"));
        }

        [Fact]
        public void DbfHelperGivesTheNextOrderNumberEachTime()
        {
            var helper = new DbfHelper();
            helper.Connect(ProData.Create());

            Assert.Equal(1001, helper.GetNextSono());
            Assert.Equal(1002, helper.GetNextSono());
        }

        [Fact]
        public void InsertWritesQuotedTextDatesNumbersAndLogicalsInAnyCulture()
        {
            var system = ProData.Create();
            var client = new Client(system);
            var somast = new ProTable("somast");
            client.PopulateProTableWithDefaults(ref somast);
            somast.SetValue("custno", "O'NEIL");
            somast.SetValue("ordate", new DateTime(2026, 12, 18, 9, 30, 0));
            somast.SetValue("disc", 2.5m);
            somast.SetValue("prnpktk", true);
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(client.Insert(somast));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            var row = ProData.Query(system, "SELECT custno, ordate, disc, prnpktk FROM somast01").Rows[0];
            Assert.Equal("O'NEIL", row["custno"]);
            Assert.Equal("2026-12-18 09:30:00", row["ordate"]);
            Assert.Equal(2.5, row["disc"]);
            Assert.Equal(1L, row["prnpktk"]);
        }

        [Theory]
        [InlineData("pdisc", "2,5%", "Unable to parse '2,5%' to Decimal.")]
        [InlineData("credit", "100", "Unable to determine field type: ''")]
        public void UpdateRefusesAValueItCannotWrite(string field, string value, string message)
        {
            var system = ProData.Create();
            var arcust = new ProTable("arcust");
            arcust.SetValue(field, value);

            var error = Assert.Throws<Exception>(() => new Client(system).UpdateARCUST(arcust, "ACME"));
            Assert.Equal(message, error.Message);
            Assert.Equal(2L, ProData.Query(system, "SELECT pdisc FROM arcust01 WHERE custno = 'ACME'").Rows[0]["pdisc"]);
        }

        [Fact]
        public void TraceGoesToTheLogFileWhenTurnedOn()
        {
            var system = ProData.Create();
            new Client(system);

            Assert.Contains(File.ReadLines("SageProLog.txt"), line => line.Contains(system.ConnectionString));
        }
    }
}
