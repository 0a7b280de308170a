/*
 * Exercises the program's local SQLite journals through their static managers. These are
 * fiscalized orders and QR payment rows, marking codes, shifts, product codes, draught codes and
 * the retry queue. Each test resets the environment first, so exact counts are not disturbed by
 * rows from other tests.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using NorbeRex.Dbs;
using NorbeRex.Models;
using NorbeRex.Properties;
using Xunit;

namespace NorbeRex.Tests
{
    public class JournalTests
    {
        /// <summary>
        /// A sale and its refund of the same order differ only in Method, IsRefund and ReceiptSeq.
        /// </summary>
        private static FiscalizedOrder Order(string orderId, bool isRefund, decimal sum) => new FiscalizedOrder
        {
            Method = isRefund ? "SendRefundReceipt" : "SendSaleReceipt",
            TerminalId = "UZ1700000001",
            ReceiptSeq = isRefund ? "2" : "1",
            FiscalSign = "123456789012",
            DateTime = "20261218103000",
            OrderId = orderId,
            IsRefund = isRefund,
            Sum = sum,
            Json = "{}"
        };

        [Fact]
        public void SaleAndRefundAreStoredAndFoundByOrderId()
        {
            TestEnvironment.Reset();
            FiscalDbManager.Insert(Order("A-1", false, 15000));
            FiscalDbManager.Insert(Order("A-1", true, 15000));
            FiscalDbManager.InsertRahmatQR(new RahmatQRPayment { OrderId = "B-2", QRReceiptUUID = "u", QRPaymentID = "p", QRPaymentProvider = 1, Phone = "998" });

            // Without the flag GetFiscalizedOrder finds the sale row, and with true it finds the
            // refund.
            var sale = FiscalDbManager.GetFiscalizedOrder("A-1");
            Assert.False(sale.IsRefund);
            Assert.Equal("1", sale.ReceiptSeq);
            Assert.Equal(15000m, sale.Sum);
            Assert.Equal("2", FiscalDbManager.GetFiscalizedOrder("A-1", true).ReceiptSeq);
            // The result is keyed by order id. A-1 has a refund, while B-2 only has a QR payment
            // row.
            Assert.True(FiscalDbManager.GetRefundsByOrderIds(new[] { "A-1", "B-2" }).ContainsKey("A-1"));
            // A Rahmat QR row waits for its receipt and is no fiscalized sale.
            Assert.Null(FiscalDbManager.GetFiscalizedOrder("B-2"));
            Assert.Equal("p", FiscalDbManager.GetRahmatQRByOrderId("B-2").QRPaymentID);
        }

        [Fact]
        public void MarkingCodesAreStoredAndIgnoredByTag()
        {
            TestEnvironment.Reset();
            // The same code is inserted twice in one call without error.
            MarkingDbManager.Insert(new[] { "0104780000000001215abcdef", "0104780000000001215abcdef" });

            Assert.True(MarkingDbManager.HasInDb("0104780000000001215abcdef"));
            // Passing a product code as well makes the same stored code not found.
            Assert.False(MarkingDbManager.HasInDb("0104780000000001215abcdef", "03004001001000000"));
            Assert.False(MarkingDbManager.HasInDb("other"));
            // ShouldBeIgnored decides from the product code alone: the first of these is ignored
            // and the second is not.
            Assert.True(MarkingDbManager.ShouldBeIgnored("03002001001000000"));
            Assert.False(MarkingDbManager.ShouldBeIgnored("02202001001000000"));

            MarkingDbManager.Remove(new[] { "0104780000000001215abcdef" });
            Assert.False(MarkingDbManager.HasInDb("0104780000000001215abcdef"));
        }

        [Fact]
        public void ShiftsAreListedNewestFirstAndByDay()
        {
            TestEnvironment.Reset();
            // An opening row may have null totals. Both rows share the shift id s1.
            ShiftDbManager.Insert("OpenZReport", "0300", "UZ1", null, null, null, "s1");
            ShiftDbManager.Insert("CloseZReport", "0300", "UZ1", "1000", "2000", "{\"Count\":1}", "s1");

            var shifts = ShiftDbManager.GetShifts();
            Assert.Equal(2, shifts.Count);
            // GetShiftsByDate filters on the day a row was written, so today holds both rows and
            // yesterday none.
            Assert.Equal(2, ShiftDbManager.GetShiftsByDate(DateTime.Today).Count);
            Assert.Empty(ShiftDbManager.GetShiftsByDate(DateTime.Today.AddDays(-1)));
            var close = shifts.Single(s => s.Method == "CloseZReport");
            // MethodDisplay gives the Russian display name for CloseZReport.
            Assert.Equal(("2000", "{\"Count\":1}", "Закрытие смены"), (close.TotalSaleCard, close.ZReportInfoJson, close.MethodDisplay));
        }

        [Fact]
        public void HasMXIKFollowsFreshnessAndPackageRules()
        {
            TestEnvironment.Reset();
            // With MXIKActualDay at 3, a row dated five days back lies outside the freshness
            // window.
            AppSettings.Default.MXIKActualDay = 3;
            ProductsDbManager.InsertSingle("10101001001000000", new() { "1001", "1002" }, 1, 0);
            using (var conn = new SQLiteConnection("Data Source=" + AppSettings.Default.ProductsDbPath + ";Version=3;"))
            {
                conn.Open();
                // The old row is written directly so its day can be set. Its values follow
                // InsertSingle's order: code, package code, the two numbers, then the day.
                using var cmd = new SQLiteCommand("INSERT INTO Products VALUES ('20202002002000000', '2001', 1, 0, @Day)", conn);
                cmd.Parameters.AddWithValue("@Day", DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"));
                cmd.ExecuteNonQuery();
            }

            // A known code with a listed package code returns Exists, the two stored numbers and
            // no error. An empty package code is accepted too.
            Assert.Equal((true, 1, 0, (string)null), ProductsDbManager.HasMXIK("10101001001000000", "1002"));
            Assert.True(ProductsDbManager.HasMXIK("10101001001000000", "").Exists);
            // An unlisted package code, an unknown code and an outdated row each give a Russian
            // error message instead.
            Assert.Contains("код упаковки 9999", ProductsDbManager.HasMXIK("10101001001000000", "9999").ErrorMessage);
            Assert.Contains("не найден", ProductsDbManager.HasMXIK("30303003003000000", "1").ErrorMessage);
            Assert.Contains("нет актуального списка", ProductsDbManager.HasMXIK("20202002002000000", "2001").ErrorMessage);
            // GetMarkList leaves out the five-day-old row even though it has the same numbers as
            // the fresh one.
            Assert.Equal(new[] { "10101001001000000" }, ProductsDbManager.GetMarkList());
        }

        [Fact]
        public void DraftMXIKReplacesTheListAndAddsSingleItems()
        {
            TestEnvironment.Reset();
            // Inserting an array replaces the whole list, so p1 and p2 are gone after the second
            // array. The single-item Insert then adds p4 beside p3.
            DraftMXIKDbManager.Insert(new[]
            {
                new DraftMXIKModel { ProductId = "p1", MXIKCode = "1", PackageCode = "11", Permitted = true, Unit = "л" },
                new DraftMXIKModel { ProductId = "p2", MXIKCode = "2", PackageCode = "22" }
            });
            DraftMXIKDbManager.Insert(new[] { new DraftMXIKModel { ProductId = "p3", MXIKCode = "3", Permitted = true } });
            DraftMXIKDbManager.Insert(new DraftMXIKModel { ProductId = "p4", MXIKCode = "4" });

            var list = DraftMXIKDbManager.List().OrderBy(d => d.ProductId).ToList();
            Assert.Equal(new[] { "p3", "p4" }, list.Select(d => d.ProductId));
            Assert.True(list[0].Permitted);
            // Permitted stays false when it is not set.
            Assert.False(list[1].Permitted);
        }

        [Fact]
        public void MultibankQueueKeepsItemsUntilDeletedAndCountsAttempts()
        {
            TestEnvironment.Reset();
            // Insert returns the id of the new row, which UpdateAttempt and Delete take.
            var first = MultibankQueueDbManager.Insert("{\"a\":1}", "receipt");
            var second = MultibankQueueDbManager.Insert("{\"b\":2}", "open_shift", "offline");

            // UpdateAttempt raises RetryCount to 1, stores the message and sets LastAttempt.
            MultibankQueueDbManager.UpdateAttempt(second, "still offline");
            MultibankQueueDbManager.Delete(first);

            var pending = MultibankQueueDbManager.GetPendingItems().Single();
            Assert.Equal((second, "open_shift", 1, "still offline"), (pending.Id, pending.Method, pending.RetryCount, pending.ErrorMessage));
            Assert.NotNull(pending.LastAttempt);
            Assert.Equal(1, MultibankQueueDbManager.GetCount());
        }
    }
}
