using Realisable.Resources;
using Xunit;

namespace ObviNo.Connectors.DBF.Tests
{
    public class PushDataTests
    {
        private const string CUSTOMERS = "2";
        private const string ITEMS = "4";

        [Fact]
        public void CustomersAreInsertedOnDefaultsOrUpdated()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, CUSTOMERS, eTransformErrorAction.Abort,
                "<Transaction id='Customers'><Field name='custno' value='NEWCO' /><Field name='company' value='New Co' /></Transaction>" +
                "<Transaction id='Customers'><Field name='custno' value='BETA' /><Field name='terr' value='NW' /><Field name='pdisc' /></Transaction>");

            Assert.Equal(new[] { "Process", "Insert", "Process", "Update" }, audit.Events.ConvertAll(e => e.Kind));
            var rows = ProData.Query(system, "SELECT custno, company, terr, pdisc, pnet FROM arcust01 ORDER BY custno").Rows;
            Assert.Equal(new object[] { "BETA", "Beta Traders", "NW", 0L, 30L }, rows[1].ItemArray);
            Assert.Equal(new object[] { "NEWCO", "New Co", "", 0L, 0L }, rows[2].ItemArray);
        }

        [Theory]
        [InlineData(eTransformErrorAction.Continue, "NW")]
        [InlineData(eTransformErrorAction.Abort, "SW")]
        public void ACustomerValueThatDoesNotParseIsLoggedByTheErrorAction(eTransformErrorAction errorAction, string nextTerritory)
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, CUSTOMERS, errorAction,
                "<Transaction id='Customers'><Field name='custno' value='ACME' /><Field name='pdisc' value='lots' /></Transaction>" +
                "<Transaction id='Customers'><Field name='custno' value='BETA' /><Field name='terr' value='NW' /></Transaction>");

            var error = audit.Events.Find(e => e.Kind == "Error");
            Assert.Equal("ACME", error.Transaction.GetValue("custno"));
            Assert.EndsWith("Unable to parse 'lots' to Decimal.", error.Message);
            Assert.Equal(nextTerritory, ProData.Query(system, "SELECT terr FROM arcust01 WHERE custno = 'BETA'").Rows[0]["terr"]);
        }

        [Fact]
        public void AnImportOfAnotherRecordWritesNothing()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, CUSTOMERS, eTransformErrorAction.Continue,
                "<Transaction id='SalesOrder'><Field name='custno' value='NEWCO' /></Transaction>");

            Assert.Empty(audit.Events);
            Assert.Equal(2L, ProData.Query(system, "SELECT COUNT(*) AS n FROM arcust01").Rows[0]["n"]);
        }

        [Fact]
        public void AnUnsupportedImportTypeIsTracedAndWritesNothing()
        {
            var system = ProData.Create();

            var audit = ProData.Push(system, ITEMS, eTransformErrorAction.Continue,
                "<Transaction id='Items'><Field name='sku' value='WIDGET' /></Transaction>");

            Assert.Empty(audit.Events);
            Assert.Contains(System.IO.File.ReadLines("SageProLog.txt"), line => line.Contains("We do not support Import Type '4'"));
        }
    }
}
