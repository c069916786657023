using System;
using System.Collections.Generic;
using System.IO;
using mobileNSCoreLib.Db;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Xamarin.Forms;
using Xunit;

namespace teltaRia.Tests
{
    // The core layer as the app sets it up: AppVALVIVIO's services on a db3 in a fresh data folder.
    [Collection("App statics")]
    public class CoreTests
    {
        private static DbService StartDb(string folder)
        {
            SqliteDatabase.DataFolder = folder;
            SqliteDatabase db = new SqliteDatabase();
            db.SetDbName("1.db3");
            AppVALVIVIO.dbService = new DbService(db);
            AppVALVIVIO.odService = new ODataService();
            AppVALVIVIO.dbService.Init();
            return AppVALVIVIO.dbService;
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "teltaRia-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void InitBuildsTheSchemaAndASecondInitKeepsTheRows()
        {
            string folder = NewFolder();
            DbService first = StartDb(folder);
            Assert.Equal(258, first.database.GetDbVersion());
            using (IDbCommand cmd = first.database.CreateCommand("insert into CurrAccBranches(CurrAcc, Branch) values (?, ?)"))
            {
                cmd.AddParameter("@CurrAcc", DbType.Int32, 42);
                cmd.AddParameter("@Branch", DbType.Int32, 7);
                cmd.Execute();
            }

            DbService second = StartDb(folder);
            using (IDbQuery query = second.database.CreateQuery("select Branch from CurrAccBranches where CurrAcc = 42"))
            {
                Assert.True(query.Read());
                Assert.Equal(7, query.GetValueInt32(0));
            }
        }

        // The document series the user keeps on the device (invoice, waybill, dispatch numbers) are read back as saved.
        [Fact]
        public void SavedLocalParamsAreReadBack()
        {
            StartDb(NewFolder());
            new Application();
            Application.Current.Properties["ACMP"] = new NSCompany { OID = 1 };

            AppVALVIVIO.odService.SaveLocalParams(new NSLocalParam { InvSerial = "INV", WaybSerial = "WB", DispatchNos = "D-0007", Param1 = "P1" });
            NSLocalParam read = AppVALVIVIO.odService.GetLocalParam();

            Assert.Equal("INV", read.InvSerial);
            Assert.Equal("WB", read.WaybSerial);
            Assert.Equal("D-0007", read.DispatchNos);
            Assert.Equal("P1", read.Param1);
        }

        // A discount level on a quantity in base units: 3 boxes of 12 and 2 pieces of the product count 38; other products do not count.
        [Fact]
        public void ProductQuantityCriterionCountsBaseUnitsOfTheProduct()
        {
            NSProductUnit box = new NSProductUnit { OID = 2, Name = "BOX", Numerator = 1, Denominator = 12 };
            NSProductUnit piece = new NSProductUnit { OID = 1, Name = "PCS", Numerator = 1, Denominator = 1 };
            NSProductSlip slip = new NSProductSlip(enumSlipType.SalesOrder);
            slip.Items = new List<NSProductTransaction>
            {
                new NSProductTransaction { Product = 7, Unit = box, Quantity = 3 },
                new NSProductTransaction { Product = 7, Unit = piece, Quantity = 2 },
                new NSProductTransaction { Product = 8, Unit = box, Quantity = 5 }
            };

            ProductCriteriaLinesAndAmount result = ConditionHelper.GetProductCriteriaAmount(enumObjectRecordType.CM, enumDiscountMasterType.Account, 7, null, null, null, null, null, null, null, null,
                enumConditionRangeType.Amount, enumConditionUnit.BaseUnit, slip);

            Assert.Equal(38f, result.Amount);
            Assert.Equal(2, result.Lines.Count);
        }
    }
}
