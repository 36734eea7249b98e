/*
 * Runs customer and sales order imports against a fresh database per test and checks the audit
 * events and the rows written. Each test calls ProData.Create, then Push with an import type code
 * and an error action, then Query to read back tables. Order and Rows are helpers that build sales
 * order XML and flatten query results into strings.
 */
using System;
using System.Data;
using System.Linq;
using Realisable.Data.Transform;
using Realisable.Resources;
using Xunit;

namespace ObviNo.Connectors.DBF.Tests
{
    public class PushDataTests
    {
        /// <summary>
        /// These strings are the import type codes that Push puts into the transform option.
        /// </summary>
        private const string CUSTOMERS = "2";
        private const string SALES_ORDER = "3";
        private const string ITEMS = "4";

        [Fact]
        public void CustomersAreInsertedOnDefaultsOrUpdated()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, CUSTOMERS, eTransformErrorAction.Abort,
                "<Transaction id='Customers'><Field name='custno' value='NEWCO' /><Field name='company' value='New Co' /></Transaction>" +
                "<Transaction id='Customers'><Field name='custno' value='BETA' /><Field name='terr' value='NW' /><Field name='pdisc' /></Transaction>");

            // Each transaction logs Process and then one write. NEWCO is not yet in the table, so
            // it is inserted; BETA already exists, so it is updated.
            Assert.Equal(new[] { "Process", "Insert", "Process", "Update" }, audit.Events.ConvertAll(e => e.Kind));
            var rows = ProData.Query(system, "SELECT custno, company, terr, pdisc, pnet FROM arcust01 ORDER BY custno").Rows;
            // BETA keeps its stored company and pnet, terr becomes NW, and pdisc, sent with no
            // value attribute, ends up 0.
            Assert.Equal(new object[] { "BETA", "Beta Traders", "NW", 0L, 30L }, rows[1].ItemArray);
            // Columns that NEWCO did not send end up as empty text or 0.
            Assert.Equal(new object[] { "NEWCO", "New Co", "", 0L, 0L }, rows[2].ItemArray);
        }

        [Theory]
        [InlineData(eTransformErrorAction.Continue, "NW")]
        [InlineData(eTransformErrorAction.Abort, "SW")]
        public void ACustomerValueThatDoesNotParseIsLoggedByTheErrorAction(eTransformErrorAction errorAction, string nextTerritory)
        {
            var system = ProData.Create();
            var audit = new TransformAuditLog();

            var failure = Record.Exception(() => ProData.Push(system, CUSTOMERS, errorAction,
                "<Transaction id='Customers'><Field name='custno' value='ACME' /><Field name='pdisc' value='lots' /></Transaction>" +
                "<Transaction id='Customers'><Field name='custno' value='BETA' /><Field name='terr' value='NW' /></Transaction>", audit));

            // Under Abort the parse error is rethrown; under Continue the run returns normally.
            Assert.Equal(errorAction == eTransformErrorAction.Abort, failure != null);
            var error = audit.Events.Find(e => e.Kind == "Error");
            Assert.Equal("ACME", error.Transaction.GetValue("custno"));
            Assert.EndsWith("Unable to parse 'lots' to Decimal.", error.Message);
            // Continue goes on to the BETA transaction, which sets terr to NW. Abort stops after
            // ACME, so BETA keeps SW.
            Assert.Equal(nextTerritory, ProData.Query(system, "SELECT terr FROM arcust01 WHERE custno = 'BETA'").Rows[0]["terr"]);
        }

        [Fact]
        public void AnImportOfAnotherRecordWritesNothing()
        {
            var system = ProData.Create();
            var audit = new TransformAuditLog();

            var error = Assert.Throws<Exception>(() => ProData.Push(system, CUSTOMERS, eTransformErrorAction.Continue,
                "<Transaction id='SalesOrder'><Field name='custno' value='NEWCO' /></Transaction>", audit));

            // A record id that does not match the import fails with a plain Exception, even under
            // Continue, before any event is logged.
            Assert.Equal("Invalid Data Structure. The Customer Import does not contain a [Customers] record.", error.Message);
            Assert.Empty(audit.Events);
            // The count of 2 shows that no row was added.
            Assert.Equal(2L, ProData.Query(system, "SELECT COUNT(*) AS n FROM arcust01").Rows[0]["n"]);
        }

        [Fact]
        public void AnUnsupportedImportTypeFailsIsTracedAndWritesNothing()
        {
            var system = ProData.Create();
            var audit = new TransformAuditLog();

            Assert.Throws<NotImplementedException>(() => ProData.Push(system, ITEMS, eTransformErrorAction.Continue,
                "<Transaction id='Items'><Field name='sku' value='WIDGET' /></Transaction>", audit));

            Assert.Empty(audit.Events);
            // The unsupported type is reported only in the trace file in the working directory,
            // not in the audit log.
            Assert.Contains(System.IO.File.ReadLines("SageProLog.txt"), line => line.Contains("We do not support Import Type '4'"));
        }

        private static string Order(string custno, params string[] lines)
        {
            // Each line string is "item qty" split on the space, so "WIDGET 10" gives item WIDGET
            // and qtyord 10. sono is sent empty, and the detail transactions are nested inside the
            // order transaction.
            return string.Format("<Transaction id='SalesOrder'><Field name='custno' value='{0}' /><Field name='sono' /><Field name='city' value='Tucson' />{1}</Transaction>", custno,
                string.Concat(lines.Select(line => "<Transaction id='SalesOrderDetail'><Field name='item' value='" + line.Split(' ')[0] + "' /><Field name='qtyord' value='" + line.Split(' ')[1] + "' /></Transaction>")));
        }

        private static string[] Rows(Realisable.Utils.DTO.SystemConnectorDTO system, string sql)
        {
            // Joining each row's columns with "|" lets a whole row be compared as one string.
            return ProData.Query(system, sql).Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray)).ToArray();
        }

        [Fact]
        public void EachSalesOrderGetsTheNextNumberItsRowsAndItsLines()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, SALES_ORDER, eTransformErrorAction.Abort,
                Order("ACME", "WIDGET 10", "GADGET 2") + Order("BETA", "GADGET 1", "WIDGET 4"));

            Assert.DoesNotContain(audit.Events, e => e.Kind == "Error");
            // sono is right-aligned in ten characters ("      1001" is six spaces and four
            // digits). Numbers are issued in transaction order, and fob is space-padded.
            Assert.Equal(new[] { "      1001|ACME|410|FACTORY     ", "      1002|BETA|420|FACTORY     " }, Rows(system, "SELECT sono, custno, glarec, fob FROM somast01"));
            Assert.Equal(new[] { "      1001|Tucson", "      1002|Tucson" }, Rows(system, "SELECT sono, city FROM soaddr01"));
            Assert.Equal(new[] { "      1001", "      1002" }, Rows(system, "SELECT sono FROM socomm01"));
            // tranlineno restarts at 1 within each order and is right-aligned in four characters.
            // umeasur, umfact and glasst follow the item rather than the order.
            Assert.Equal(new[] {
                "      1001|   1|WIDGET|10|EA|1|130", "      1001|   2|GADGET|2|BOX|12|120",
                "      1002|   1|GADGET|1|BOX|12|120", "      1002|   2|WIDGET|4|EA|1|130" },
                Rows(system, "SELECT sono, tranlineno, item, qtyord, umeasur, umfact, glasst FROM sotran01"));
            // With two orders numbered 1001 and 1002, the SO01 counter ends at the last number
            // issued.
            Assert.Equal(1002L, ProData.Query(system, "SELECT int1 FROM sysdata WHERE sysid = 'SO01'").Rows[0]["int1"]);
        }

        [Fact]
        public void AnOrderForAnUnknownCustomerIsLoggedAndWritesNothing()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, SALES_ORDER, eTransformErrorAction.Skip, Order("NOSUCH", "WIDGET 1"));

            Assert.Equal("Unable to find custno NOSUCH in system.", audit.Events.Single(e => e.Kind == "Error").Message);
            // The UNION ALL across the three tables must come back empty, so an unknown customer
            // leaves no header, address or line row.
            Assert.Empty(Rows(system, "SELECT sono FROM somast01 UNION ALL SELECT sono FROM soaddr01 UNION ALL SELECT sono FROM sotran01"));
        }

        [Fact]
        public void ALineThatFailsUnderUseDefaultDoesNotStopTheNextOrder()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, SALES_ORDER, eTransformErrorAction.UseDefault,
                Order("ACME", "WIDGET many", "GADGET 2") + Order("BETA", "WIDGET 4"));

            Assert.EndsWith("Unable to parse 'many' to Decimal.", audit.Events.First(e => e.Kind == "Error").Message);
            Assert.Equal(new[] { "      1001|ACME", "      1002|BETA" }, Rows(system, "SELECT sono, custno FROM somast01"));
            // The unparsable WIDGET quantity leaves order 1001's header in place but writes none
            // of its lines, not even GADGET 2. Order 1002 and its line are still written.
            Assert.Equal(new[] { "      1002|WIDGET" }, Rows(system, "SELECT sono, item FROM sotran01"));
        }
    }
}
