/*
 * Runs the local HTTP service on a loopback port and checks its JSON routes end to end. Each test
 * starts from fresh settings and databases, free ports for the service and both fiscal drive URLs,
 * and one products row for the Beer code with package code 1001. The service is then started, and
 * Dispose stops it. Post sends a JSON body and returns the parsed reply, so the tests read the
 * success, result and message fields from it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NorbeRex.Dbs;
using NorbeRex.MXIKService;
using NorbeRex.Properties;
using Xunit;

namespace NorbeRex.Tests
{
    public class MyHttpServiceTests : IDisposable
    {
        private const string Beer = "02202001001000000";
        private const string Label = "0104780069000017215abcDEF";
        /// <summary>
        /// There is one client per test instance; xUnit builds a new instance for each test, so the
        /// constructor and Dispose run around every test.
        /// </summary>
        private readonly HttpClient _client = new HttpClient();

        public MyHttpServiceTests()
        {
            var settings = TestEnvironment.Reset();
            settings.Port = TestEnvironment.FreePort();
            // The fiscal drive URLs also get loopback ports of their own, so these tests do not
            // depend on a real fiscal drive endpoint.
            settings.FiscalDriveApiUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/rpc/api";
            settings.FiscalDriveServiceBaseUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
            _client.BaseAddress = new Uri($"http://127.0.0.1:{settings.Port}");
            ProductsDbManager.InsertSingle(Beer, new() { "1001" }, 1, 0);
            // The service is started last, after the port is set and the Beer product row is in
            // place.
            MyHttpService.Start();
        }

        public void Dispose()
        {
            MyHttpService.Stop();
            _client.Dispose();
        }

        private JToken Post(string path, string json)
        {
            // This blocks on Result, and the status must be 200 even when the body reports a
            // failure, so rejections arrive as success or result false with a message.
            var response = _client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            Assert.Equal(200, (int)response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AStoredLabelIsReportedAsUsedOnlyByTheDoubleMarkRoute()
        {
            // The label is stored in the marking database first; the double-mark route then sees
            // it as used, while the plain route still reports it unused.
            Assert.True((bool)Post("/marking/insert", $"[\"{Label}\"]")["success"]);
            var product = $"[{{\"ProductId\":\"1\",\"Mxik\":\"{Beer}\",\"PC\":\"1001\",\"ProductName\":\"Pivo\",\"Label\":\"{Label}\"}}]";

            var dbl = Post("/marking/mxik/dbl", product);
            Assert.False((bool)dbl["success"]);
            Assert.True((bool)dbl["resultModel"][0]["LabelIsUsed"]);
            Assert.Contains("Markirovka uje ispolzovana", (string)dbl["errorMessage"]);

            var single = Post("/marking/mxik", product);
            Assert.True((bool)single["success"]);
            Assert.True((bool)single["resultModel"][0]["IsMarking"]);
            Assert.False((bool)single["resultModel"][0]["LabelIsUsed"]);
        }

        [Fact]
        public void ItemValidationNeedsTheProductInProductsDb()
        {
            string Items(string spic) => $"{{\"ReceivedCash\":1000,\"Items\":[{{\"Name\":\"Чай\",\"SPIC\":\"{spic}\",\"PackageCode\":\"1001\",\"Price\":1000,\"Amount\":1000}}]}}";

            var missing = Post("/item/validate", Items("10101001001000000"));
            Assert.False((bool)missing["success"]);
            Assert.Contains("ИКПУ 10101001001000000 не найден", (string)missing["errorMessage"]);

            ProductsDbManager.InsertSingle("10101001001000000", new() { "1001" }, 0, 1);
            var stored = Post("/item/validate", Items("10101001001000000"));
            Assert.True((bool)stored["success"], (string)stored["errorMessage"]);
        }

        [Fact]
        public void MxikStatusChecksEachCodeAndPackagePair()
        {
            Assert.True((bool)Post("/mxik", $"[{{\"Mxik\":\"{Beer}\",\"PC\":\"1001\",\"ProductName\":\"Pivo\"}}]")["result"]);

            var unknown = Post("/mxik", $"[{{\"Mxik\":\"{Beer}\",\"PC\":\"9\",\"ProductName\":\"Pivo\"}}]");
            Assert.False((bool)unknown["result"]);
            Assert.Contains("kod upakovki 9", (string)unknown["msg"]);

            // The counter can still be above zero just after the response arrives, so this polls
            // up to 50 times 20 ms, one second in all, before requiring zero.
            for (var i = 0; i < 50 && MyHttpService.ActiveRequests > 0; i++) Thread.Sleep(20);
            Assert.Equal(0, MyHttpService.ActiveRequests);
        }
    }
}
