/*
 * Stand-in for the fiscal drive (the fiscal module with its driver services), which can't be had
 * here. It plays one drive, with the terminal ID, FactoryID and applet version given on its command
 * line, and serves on 127.0.0.1:
 *  - on RPC_PORT, any path: the JSON-RPC methods that src/FiscalDriveModels/FiscalDriveAPI.cs sends
 *    (setting FiscalDriveApiUrl = http://127.0.0.1:RPC_PORT/rpc/api);
 *  - on REST_PORT: the paths that src/FiscalDriveModels/FiscalDriveService.cs posts
 *    (setting FiscalDriveServiceBaseUrl = http://127.0.0.1:REST_PORT).
 * Its state is kept in memory: Z-reports that open and close (a closed one reads with a blank OpenTime
 * over JSON-RPC, as FiscalDriveService.cs presents it), a receipt sequence, and sale and refund
 * totals by cash and card summed from the receipts sent. The fiscal sign is an HMAC of the receipt
 * keyed by the FactoryID, not the device's own. Nothing goes to a tax server: the sync paths only
 * count stored items as sent. Errors carry the names that FiscalDriveErrorMessages translates; 36912
 * (Z-report already open) is the code RequestHandler reads, the other codes are this stand-in's own.
 *
 * Usage: FiscalDriveStandIn.exe RPC_PORT REST_PORT TERMINAL_ID FACTORY_ID [APPLET_VERSION, default 0300]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalDriveStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: FiscalDriveStandIn.exe RPC_PORT REST_PORT TERMINAL_ID FACTORY_ID [APPLET_VERSION]");
                return;
            }
            using var drive = new Drive(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3], args.Length > 4 ? args[4] : "0300");
            drive.Start();
            Console.WriteLine($"JSON-RPC: http://127.0.0.1:{args[0]}/rpc/api, REST: http://127.0.0.1:{args[1]}. Enter stops.");
            Console.ReadLine();
        }
    }

    class DriveException : Exception
    {
        public readonly int Code;
        public DriveException(int code, string message) : base(message) { Code = code; }
    }

    class ZReport
    {
        public int Number;
        public DateTime OpenTime;
        public DateTime? CloseTime;
        public int SaleCount, RefundCount;
        public long FirstReceiptSeq, LastReceiptSeq, SaleCash, SaleCard, SaleVAT, RefundCash, RefundCard, RefundVAT;
    }

    public sealed class Drive : IDisposable
    {
        const int AlreadyOpen = 36912, NotOpen = 36913, Empty = 36914, OutOfBounds = 36915, BadRefund = 36916, NoCard = 0xFFFE;
        const string Time = "yyyy-MM-dd HH:mm:ss";
        readonly HttpListener listener = new HttpListener();
        readonly int rpcPort;
        readonly string terminalId, factoryId, appletVersion;
        readonly List<ZReport> reports = new List<ZReport>();
        readonly Dictionary<long, string> signs = new Dictionary<long, string>(); // ReceiptSeq -> FiscalSign
        readonly Dictionary<int, JObject> pending = new Dictionary<int, JObject>(); // TXID -> receipt (REST)
        long receiptSeq;
        int txid, unsentReceipts, unsentZReports;
        DateTime lastOperation;

        public Drive(int rpcPort, int restPort, string terminalId, string factoryId, string appletVersion)
        {
            this.rpcPort = rpcPort;
            this.terminalId = terminalId;
            this.factoryId = factoryId;
            this.appletVersion = appletVersion;
            listener.Prefixes.Add($"http://127.0.0.1:{rpcPort}/");
            listener.Prefixes.Add($"http://127.0.0.1:{restPort}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        // One request at a time, as the device takes one command at a time
        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var status = 200;
                    string text;
                    if (ctx.Request.Url.Port == rpcPort)
                        text = Rpc(body);
                    else
                    {
                        try { text = JsonConvert.SerializeObject(Rest(ctx.Request.Url.AbsolutePath, body)); }
                        catch (DriveException e)
                        {
                            status = 400;
                            text = JsonConvert.SerializeObject(new { Reason = e.Message });
                        }
                    }
                    var bytes = Encoding.UTF8.GetBytes(text);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e) { Console.WriteLine(e); }
                finally { ctx.Response.Close(); }
            }
        }

        string Rpc(string body)
        {
            var request = JObject.Parse(body);
            var p = request["params"] as JObject ?? new JObject();
            try
            {
                return JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = request["id"], result = Call((string)request["method"], p) });
            }
            catch (DriveException e)
            {
                return JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = request["id"], error = new { code = e.Code, message = e.Message } });
            }
        }

        object Call(string method, JObject p)
        {
            if (method == "Api.ListFiscalDrives")
                return new { FactoryID = new[] { factoryId } };
            CheckFactoryId((string)p["FactoryID"]);
            switch (method)
            {
                case "Api.GetInfo":
                    return new { AppletVersion = appletVersion, TerminalID = terminalId, CurrentTime = DateTime.Now.ToString(Time), CurrentReceiptSeq = receiptSeq.ToString(), ReceiptCount = signs.Count, ZReportCount = reports.Count, Locked = false };
                case "Api.GetZReportInfo":
                case "Api.GetZReportInfoByNumber":
                    var number = (int?)p["Number"] ?? 0;
                    var z = number == 0 ? reports.LastOrDefault() : reports.ElementAtOrDefault(number - 1);
                    if (z == null)
                        throw new DriveException(OutOfBounds, "ERROR_ZREPORT_INDEX_OUT_OF_BOUNDS");
                    return new
                    {
                        AppletVersion = appletVersion, TerminalID = terminalId, z.Number, Count = z.SaleCount + z.RefundCount,
                        TotalSaleCount = z.SaleCount, TotalRefundCount = z.RefundCount,
                        TotalSaleCash = z.SaleCash, TotalSaleCard = z.SaleCard, TotalSaleVAT = z.SaleVAT,
                        TotalRefundCash = z.RefundCash, TotalRefundCard = z.RefundCard, TotalRefundVAT = z.RefundVAT,
                        FirstReceiptSeq = z.FirstReceiptSeq.ToString(), LastReceiptSeq = z.LastReceiptSeq.ToString(),
                        OpenTime = z.CloseTime == null ? z.OpenTime.ToString(Time) : "", CloseTime = z.CloseTime?.ToString(Time) ?? ""
                    };
                case "Api.OpenZReport":
                    OpenZReport();
                    return new { AppletVersion = appletVersion };
                case "Api.CloseZReport":
                    CloseZReport();
                    return new { AppletVersion = appletVersion, UnsentZReportsCount = unsentZReports, ErrorsCount = 0, AwaitingToSendZReportsCount = unsentZReports };
                case "Api.SendSaleReceipt":
                case "Api.SendAdvanceReceipt": // advance and credit receipts count as sales here
                case "Api.SendCreditReceipt":
                    return Register((JObject)p["Receipt"], false, "yyyyMMddHHmmss");
                case "Api.SendRefundReceipt":
                    return Register((JObject)p["Receipt"], true, "yyyyMMddHHmmss");
                default:
                    throw new DriveException(-32601, "method not found: " + method);
            }
        }

        object Rest(string path, string body)
        {
            if (path == "/FiscalDrive/List")
                return new[] { new { FactoryID = factoryId, AppletVersion = appletVersion } };
            var slash = path.LastIndexOf('/');
            CheckFactoryId(path.Substring(slash + 1));
            switch (path.Substring(0, slash))
            {
                case "/FiscalDrive/Info":
                    return new { AppletVersion = appletVersion, TerminalID = terminalId, Locked = false };
                case "/FiscalDrive/FiscalMemory/Info":
                    return new
                    {
                        TerminalID = terminalId, ReceiptSeq = receiptSeq, LastOperationTime = lastOperation,
                        ZReportsCount = reports.Count, ReceiptsCount = signs.Count,
                        CashAccomulator = new { Sale = reports.Sum(z => z.SaleCash), Refund = reports.Sum(z => z.RefundCash) },
                        CardAccomulator = new { Sale = reports.Sum(z => z.SaleCard), Refund = reports.Sum(z => z.RefundCard) },
                        VATAccomulator = new { Sale = reports.Sum(z => z.SaleVAT), Refund = reports.Sum(z => z.RefundVAT) }
                    };
                case "/FiscalDrive/ZReport/Open":
                    OpenZReport();
                    return "OK";
                case "/FiscalDrive/ZReport/Close":
                    CloseZReport();
                    return "OK";
                case "/FiscalDrive/ZReport/Info":
                    var index = Form(body, "Index");
                    if (index < 0 || index >= reports.Count)
                        throw new DriveException(OutOfBounds, "ERROR_ZREPORT_INDEX_OUT_OF_BOUNDS");
                    var r = reports[reports.Count - 1 - index];
                    return new
                    {
                        TerminalID = terminalId, r.OpenTime, r.CloseTime, TotalSaleCount = r.SaleCount, TotalRefundCount = r.RefundCount,
                        TotalCash = new { Sale = r.SaleCash, Refund = r.RefundCash },
                        TotalCard = new { Sale = r.SaleCard, Refund = r.RefundCard },
                        TotalVAT = new { Sale = r.SaleVAT, Refund = r.RefundVAT },
                        r.FirstReceiptSeq, r.LastReceiptSeq
                    };
                case "/FiscalDrive/Receipt/GetTXID":
                    pending[++txid] = JObject.Parse(body);
                    return txid;
                case "/FiscalDrive/Receipt/RegisterTXID":
                    if (!pending.TryGetValue(Form(body, "TXID"), out var receipt))
                        throw new DriveException(0, "illegal argument");
                    pending.Remove(Form(body, "TXID"));
                    return Register(receipt, (int?)receipt["Operation"] == 1, Time);
                case "/DataBase/Files/Sync/FullReceipts":
                    return new { Sent = Sync(ref unsentReceipts, Form(body, "ItemsCount")), Left = unsentReceipts };
                case "/DataBase/Files/Sync/ZReports":
                    return new { Sent = Sync(ref unsentZReports, Form(body, "ItemsCount")), Left = unsentZReports };
                default:
                    throw new DriveException(0, "unknown path " + path);
            }
        }

        void CheckFactoryId(string id)
        {
            if (id != factoryId)
                throw new DriveException(NoCard, "cannot connect card");
        }

        ZReport Current => reports.Count > 0 && reports[reports.Count - 1].CloseTime == null ? reports[reports.Count - 1] : null;

        void OpenZReport()
        {
            if (Current != null)
                throw new DriveException(AlreadyOpen, "ERROR_ZREPORT_IS_ALREADY_OPEN");
            reports.Add(new ZReport { Number = reports.Count + 1, OpenTime = DateTime.Now });
        }

        void CloseZReport()
        {
            var z = Current ?? throw new DriveException(NotOpen, "ERROR_ZREPORT_IS_NOT_OPEN");
            if (z.SaleCount + z.RefundCount == 0)
                throw new DriveException(Empty, "ERROR_CURRENT_ZREPORT_IS_EMPTY");
            z.CloseTime = DateTime.Now;
            unsentZReports++;
        }

        object Register(JObject receipt, bool refund, string timeFormat)
        {
            var z = Current ?? throw new DriveException(NotOpen, "ERROR_ZREPORT_IS_NOT_OPEN");
            long cash = (long?)receipt["ReceivedCash"] ?? 0, card = (long?)receipt["ReceivedCard"] ?? 0;
            var vat = receipt["Items"]?.Sum(i => (long?)i["VAT"] ?? 0) ?? 0;
            if (refund)
            {
                var info = receipt["RefundInfo"] as JObject ?? throw new DriveException(BadRefund, "no refund info passed");
                if (!long.TryParse((string)info["ReceiptSeq"], out var saleSeq) || !signs.TryGetValue(saleSeq, out var saleSign) || saleSign != (string)info["FiscalSign"])
                    throw new DriveException(BadRefund, "not valid refund info");
                z.RefundCount++; z.RefundCash += cash; z.RefundCard += card; z.RefundVAT += vat;
            }
            else
            {
                z.SaleCount++; z.SaleCash += cash; z.SaleCard += card; z.SaleVAT += vat;
            }
            var seq = ++receiptSeq;
            if (z.FirstReceiptSeq == 0)
                z.FirstReceiptSeq = seq;
            z.LastReceiptSeq = seq;
            var time = ((DateTime?)receipt["Time"] ?? DateTime.Now).ToString("yyyyMMddHHmmss");
            string sign;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(factoryId)))
                sign = (BitConverter.ToUInt64(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{terminalId}|{seq}|{time}|{cash}|{card}|{refund}")), 0) % 1000000000000UL).ToString("D12");
            signs[seq] = sign;
            unsentReceipts++;
            lastOperation = DateTime.Now;
            return new
            {
                TerminalID = terminalId, ReceiptSeq = seq.ToString(), FiscalSign = sign, AppletVersion = appletVersion,
                DateTime = DateTime.ParseExact(time, "yyyyMMddHHmmss", null).ToString(timeFormat),
                QRCodeURL = $"http://127.0.0.1:{rpcPort}/check?t={terminalId}&r={seq}&c={time}&s={sign}"
            };
        }

        static int Sync(ref int unsent, int itemsCount)
        {
            var sent = Math.Min(unsent, itemsCount);
            unsent -= sent;
            return sent;
        }

        static int Form(string body, string key) =>
            body.Split('&').Select(s => s.Split('=')).Where(kv => kv[0] == key).Select(kv => int.Parse(kv[1])).FirstOrDefault();
    }
}
