/*
 * Tests the three extenders: that each loads its logo, what the pull extenders offer per table,
 * how PullDataExtender validates reader options, and how PushMetaExtender offers its imports and
 * views and reacts to settings that fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realisable.Connectors;
using Realisable.Utils.DTO;
using Xunit;

namespace ObviNo.Connectors.DBF.Tests
{
    public class ExtenderTests
    {
        [Fact]
        public void EachExtenderLoadsItsLogo()
        {
            // Each extender's logo must be 64 pixels wide; the bitmap is disposed after the check.
            foreach (ICustomMetaExtender extender in new ICustomMetaExtender[] { new PullMetaExtender(), new PullDataExtender(), new PushMetaExtender() })
            {
                using (var logo = extender.ConnectorBitmap)
                {
                    Assert.Equal(64, logo.Width);
                }
            }
        }

        [Fact]
        public void PullExtendersOfferEachTableAndFillBlankDescriptions()
        {
            var system = ProData.Create();
            foreach (ICustomMetaExtender extender in new ICustomMetaExtender[] { new PullMetaExtender(), new PullDataExtender() })
            {
                extender.ConnectorSettings = system;

                // The pull imports are the table names without the company suffix, in alphabetical
                // order. A field's Description must not be blank, so icitem's field descriptions
                // are exactly these names.
                Assert.Equal(new[] { "arcust", "iciloc", "icitem", "soaddr", "socomm", "somast", "sotran" }, extender.PermittedImports.Select(import => import.Id));
                extender.ImportType = "icitem";
                var fields = extender.MetaDataDocument["icitem"].Single().Fields;
                Assert.Equal(new[] { "item", "stkcode", "stkumid", "sunmsid", "sumfact" }, fields.Select(field => field.Description));
            }
        }

        [Fact]
        public void PullDataExtenderRefusesTwoOptionsWithOneValue()
        {
            var extender = new PullDataExtender();
            var options = new List<ReaderOption> { new ReaderOption { Id = "Option1" }, new ReaderOption { Id = "Option2" } };

            extender.ValidateSettings(null, extender.GetReaderOptions("en"), new string[0]);
            extender.ValidateSettings(null, options, new[] { "A", "B" });
            Assert.Throws<Exception>(() => extender.ValidateSettings(null, options, new[] { "A", "A" }));
        }

        [Fact]
        public void PushExtenderOffersTheThreeImportsWithTheirViews()
        {
            var extender = new PushMetaExtender();
            extender.ConnectorSettings = ProData.Create();

            // Each import is shown as id and name, giving three push imports with ids 2, 3 and 4.
            Assert.Equal(new[] { "2 Customers", "3 Sales Order", "4 Items" }, extender.PermittedImports.Select(import => import.Id + " " + import.Name));
            extender.ImportType = "3";
            // Sales Order has two views in this order, and its header view carries address fields
            // such as address1 beside custno.
            var views = extender.MetaDataDocument["3"].ToDictionary(view => view.Id, view => view.Fields.Select(field => field.Description).ToList());
            Assert.Equal(new[] { "SalesOrder", "SalesOrderDetail" }, views.Keys);
            Assert.Contains("custno", views["SalesOrder"]);
            Assert.Contains("address1", views["SalesOrder"]);
            Assert.Contains("qtyord", views["SalesOrderDetail"]);
        }

        [Fact]
        public void PushExtenderLoadsItsImportsOnceTheSettingsWork()
        {
            var system = ProData.Create();
            var extender = new PushMetaExtender();

            Assert.ThrowsAny<Exception>(() => extender.ConnectorSettings = new SystemConnectorDTO { SystemId = system.SystemId, ConnectionString = "Provider=VFPOLEDB.1;Data Source=missing.db", Company = system.Company });
            extender.ConnectorSettings = system;
            Assert.Equal(3, extender.PermittedImports.Count());
        }
    }
}
