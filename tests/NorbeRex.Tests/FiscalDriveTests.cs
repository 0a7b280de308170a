using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FiscalDriveStandIn;
using NorbeRex.Dbs;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Services;
using Xunit;

namespace NorbeRex.Tests
{
    /// <summary>
    /// FiscalDrive as the handlers call it, against the stand-in drive (stubs/FiscalDrive), after
    /// FiscalDriveStateProcessor has discovered it as the program starts it.
    /// </summary>
    public class FiscalDriveTests
    {
        /// <summary>
        /// The factory id is the key the drive is found under in FiscalDrives, and the terminal id
        /// is that id prefixed with T.
        /// </summary>
        static Drive StartDrive(string factoryId, string appletVersion, bool jsonRpc)
        {
            var settings = TestEnvironment.Reset();
            int rpcPort = TestEnvironment.FreePort(), restPort = TestEnvironment.FreePort();
            var drive = new Drive(rpcPort, restPort, "T" + factoryId, factoryId, appletVersion);
            drive.Start();
            // With jsonRpc false, the API URL gets a fresh free port where nothing listens, so
            // only the REST base URL reaches the drive.
            settings.FiscalDriveApiUrl = $"http://127.0.0.1:{(jsonRpc ? rpcPort : TestEnvironment.FreePort())}/rpc/api";
            settings.FiscalDriveServiceBaseUrl = $"http://127.0.0.1:{restPort}";
            settings.Save();
            Discover(drives => drives.ContainsKey(factoryId));
            return drive;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about ten seconds), locking FiscalDrives while the
        /// predicate reads it. It returns a copy so the caller can read the map after the lock is
        /// released. The processor is stopped in finally, whether the wait succeeds or times out.
        /// </summary>
        static Dictionary<string, int> Discover(Func<Dictionary<string, int>, bool> until)
        {
            FiscalDriveStateProcessor.Start();
            try
            {
                for (var i = 0; i < 100; i++, Thread.Sleep(100))
                    lock (FiscalDriveStateProcessor.FiscalDrives)
                        if (until(FiscalDriveStateProcessor.FiscalDrives))
                            return new Dictionary<string, int>(FiscalDriveStateProcessor.FiscalDrives);
                throw new TimeoutException("discovery");
            }
            finally
            {
                FiscalDriveStateProcessor.Stop();
            }
        }

        /// <summary>
        /// Price is the whole paid sum and VAT its included 12% share in integer division, e.g.
        /// 8000 * 12 / 112 = 857.
        /// </summary>
        static Receipt Receipt(long cash, long card) => new Receipt
        {
            Time = DateTime.Now,
            ReceivedCash = cash,
            ReceivedCard = card,
            Items = { new Item { Name = "Tea", SPIC = "10999001001000000", Amount = 1000, Price = cash + card, VAT = (cash + card) * 12 / 112, VATPercent = 12 } }
        };

        // Open, open again, a sale, a refund of part of it, the Z-report totals, close, close again, read as closed
        static async Task<(ResultModel<OpenZReportResultModel> openedTwice, ResultModel<CloseZReportResultModel> closedTwice)> RunShift(Guid shiftId)
        {
            var drive = new FiscalDrive();
            // The first open must give a result. The second, under a new shift id, is returned so
            // that each test can check how its protocol refuses it.
            Assert.NotNull((await drive.OpenZReport(shiftId)).Result);
            var openedTwice = await drive.OpenZReport(Guid.NewGuid());

            var sale = (await drive.SendSaleReceipt(Receipt(5000, 3000))).Result;
            var refundReceipt = Receipt(2000, 0);
            var refund = (await drive.SendRefundReceipt(new RefundReceipt
            {
                Time = refundReceipt.Time, ReceivedCash = refundReceipt.ReceivedCash, Items = refundReceipt.Items,
                RefundInfo = new RefundInfo { TerminalID = sale.TerminalID, ReceiptSeq = sale.ReceiptSeq, FiscalSign = sale.FiscalSign, DateTime = sale.DateTime }
            })).Result;
            // The refund points back to the sale by terminal, sequence, fiscal sign and time, and
            // takes the next receipt number.
            Assert.Equal(int.Parse(sale.ReceiptSeq) + 1, int.Parse(refund.ReceiptSeq));
            Assert.Equal(12, sale.FiscalSign.Length);

            var z = (await drive.GetZReportInfo()).Result;
            // Expected totals: sales of 5000 cash and 3000 card, one refund of 2000 cash, and one
            // sale and one refund counted.
            Assert.Equal((5000L, 3000L, 2000L, 0L, 1L, 1L), (z.TotalSaleCash, z.TotalSaleCard, z.TotalRefundCash, z.TotalRefundCard, z.TotalSaleCount, z.TotalRefundCount));

            Assert.NotNull((await drive.CloseZReport()).Result);
            var closedTwice = await drive.CloseZReport();
            Assert.Equal("", (await drive.GetZReportInfo()).Result.OpenTime); // read as closed, as RKeeperReceiptHandler asks

            // Only the open and the close are journaled, giving two rows tied by shift id and
            // terminal id to what the drive reported.
            var rows = ShiftDbManager.GetShifts();
            Assert.Equal(2, rows.Count);
            var open = rows.Find(r => r.Method == "OpenZReport");
            var close = rows.Find(r => r.Method == "CloseZReport");
            Assert.Equal((shiftId.ToString(), z.TerminalID), (open.ShiftId, open.TerminalId));
            Assert.Equal(("5000", "3000", z.TerminalID), (close.TotalSaleCash, close.TotalSaleCard, close.TerminalId));
            return (openedTwice, closedTwice);
        }

        [Fact]
        public async Task A_shift_on_a_0300_drive_goes_through_the_JSON_RPC_service()
        {
            using var drive = StartDrive("FM0300", "0300", jsonRpc: true);
            // The applet version text 0300 is stored as the number 300.
            Assert.Equal(300, FiscalDriveStateProcessor.FiscalDrives["FM0300"]);

            var (openedTwice, closedTwice) = await RunShift(Guid.NewGuid());
            Assert.Equal(36912, openedTwice.Error.Code);
            Assert.Null(closedTwice.Result);
            Assert.NotNull(closedTwice.Error);
        }

        [Fact]
        public async Task A_shift_on_a_0400_drive_goes_through_the_REST_service()
        {
            using var drive = StartDrive("FM0400", "0400", jsonRpc: false);
            Assert.Equal(400, FiscalDriveStateProcessor.FiscalDrives["FM0400"]);

            var (openedTwice, closedTwice) = await RunShift(Guid.NewGuid());
            Assert.True(openedTwice.FMVersion0400);
            Assert.Contains("ERROR_ZREPORT_IS_ALREADY_OPEN", openedTwice.Error.Message);
            Assert.Null(closedTwice.Result);
        }

        [Fact]
        public async Task A_drive_that_is_gone_is_dropped_and_the_API_answers_503()
        {
            // The drive is disposed right after discovery, and the test waits until the map is
            // empty. Later calls then find no drive, answer 503 and write no shift row.
            StartDrive("FMGONE", "0300", jsonRpc: true).Dispose();
            Discover(drives => drives.Count == 0);

            var open = await new FiscalDrive().OpenZReport(Guid.NewGuid());
            Assert.Equal(503, open.Error.Code);
            Assert.Empty(ShiftDbManager.GetShifts());
            Assert.Equal(503, (await new FiscalDrive().SendReceipt()).Error.Code);
        }
    }
}
