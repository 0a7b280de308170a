using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorbeRex.Dbs;
using NorbeRex.Properties;
using NorbeRex.Services;
using Stubs.Multibank;
using Xunit;

namespace NorbeRex.Tests
{
    public class MultibankApiServiceTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor, so settings are reset and the port chosen
        /// before the URL is built from it.
        /// </summary>
        private readonly AppSettings _settings = TestEnvironment.Reset();
        private readonly int _port = TestEnvironment.FreePort();
        private MultibankServer _server;

        public MultibankApiServiceTests()
        {
            _settings.MultibankUrl = $"http://127.0.0.1:{_port}";
            _settings.MultibankUserName = "cashier";
            _settings.MultibankUserPassword = "secret";
            // The internet check is pointed at the local machine.
            _settings.InternetCheckAddress = "127.0.0.1";
            _settings.Save();
        }

        /// <summary>
        /// Disposes any running stub before starting a new one on the same port. A different
        /// password makes the new stub refuse the configured credentials, and it starts with no
        /// earlier tokens or operations.
        /// </summary>
        private void Start(string password = "secret")
        {
            _server?.Dispose();
            _server = new MultibankServer(_port, "cashier", password, "ООО Ромашка", "301234567", "Ромашка 1", "Ташкент, ул. Навои 1", "UZ191211502005");
        }

        public void Dispose() => _server?.Dispose();

        [Fact]
        public async Task QueuedOperationIsDeliveredOrKeptWhenSignInIsRefused()
        {
            // Сервер недоступен: операция ложится в очередь
            var receipt = new MultibankApiService.MultibankReceipt { ModuleOperationType = 3, ReceiptSum = 5000 };
            receipt.ItemsJson = JsonConvert.SerializeObject(new List<MultibankApiService.ReceiptItem> { new MultibankApiService.ReceiptItem { Name = "Чай", Price = "5000" } });
            // ParseNestedJsonFields turns ItemsJson into the items, which the stub later receives
            // as the items array.
            receipt.ParseNestedJsonFields();
            // No server is listening yet, so the operation is stored in the queue instead of sent.
            await MultibankApiService.SendOperationsQueue(receipt, "Api.SendSaleReceipt");
            Assert.Equal("Api.SendSaleReceipt", Assert.Single(MultibankQueueDbManager.GetPendingItems()).Method);

            Start();
            // Once the stub is up, ProcessQueue delivers the pending row and removes it from the
            // queue.
            await MultibankQueueProcessor.ProcessQueue();
            Assert.Empty(MultibankQueueDbManager.GetPendingItems());
            var operation = Assert.Single(_server.Operations);
            Assert.Equal("Api.SendSaleReceipt", operation.Method);
            var sent = JObject.Parse(operation.Json);
            // The stub keeps the JSON as sent, where the operation type appears as
            // moduleOperationType.
            Assert.Equal(3, (int)sent["moduleOperationType"]);
            Assert.Equal("Чай", (string)sent["items"][0]["Name"]);

            // Сервер забыл токены и не пускает этот пароль: токен не обновить, вход отклонён, строка остаётся
            Start("changed");
            await MultibankApiService.SendOperationsQueue(new Dictionary<string, object> { ["module_operation_type"] = 2 }, "Api.CloseZReport");
            // Sign-in is refused, so the row stays, its RetryCount rises to 1 and nothing reaches
            // the stub.
            await MultibankQueueProcessor.ProcessQueue();
            var item = Assert.Single(MultibankQueueDbManager.GetPendingItems());
            Assert.Equal(1, item.RetryCount);
            Assert.Empty(_server.Operations);
        }

        [Fact]
        public async Task UnpaidCashboxIsBlocked()
        {
            Start();
            // The stub reports the cashbox as unpaid. The status is stored through
            // MultibankDbManager under prod and the credentials, with the access token that
            // sign-in saved in settings.
            var status = await MultibankApiService.IsCashboxBlocked();
            Assert.True(status.is_blocked);
            Assert.Contains("не оплачена", status.billing_info);
            var cashbox = MultibankDbManager.GetCashbox("prod", "cashier", "secret");
            Assert.True(cashbox.IsBlocked);
            Assert.Equal(_settings.MultibankAccessToken, cashbox.AccessToken);
        }

        [Fact]
        public async Task ContragentIsStoredWhereTheHandlersReadIt()
        {
            Start();
            // GetContragents stores the response JSON in MultibankContragentsInfo, where the
            // handlers and this test read it back.
            Assert.True((await MultibankApiService.GetContragents(null)).is_success);
            var stored = JsonConvert.DeserializeObject<MultibankApiService.ContragentsResponseModel>(AppSettings.Default.MultibankContragentsInfo);
            Assert.Equal("ООО Ромашка", stored.name);
            Assert.Equal("ООО Ромашка", stored.mailbox_contragent_name);
            Assert.Equal("301234567", stored.tin_or_pinfl);
            Assert.Equal("Ромашка 1", stored.tradepoint_name);
            Assert.Equal("Ташкент, ул. Навои 1", stored.tradepoint_address);
        }

        [Fact]
        public async Task ResidentApiEndsWhenSignInIsRefusedAndTakesANewTokenWhenItsTokenIsRefused()
        {
            // Сервер резидентов: токен выдаётся, пока grant; заказы — только по последнему токену
            bool grant = false;
            string token = "";
            int issued = 0;
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            listener.Start();
            _ = Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once the listener is disposed at the end of the test,
                    // which ends the loop.
                    try { c = listener.GetContext(); } catch { return; }
                    var isToken = c.Request.Url.AbsolutePath == "/api/account/token";
                    // While grant is on, each token request issues a new token (t1, t2, ...). Any
                    // other request succeeds only with the latest token as Bearer.
                    if (isToken && grant) token = "t" + ++issued;
                    var ok = isToken ? grant : token != "" && c.Request.Headers["Authorization"] == "Bearer " + token;
                    var body = Encoding.UTF8.GetBytes(isToken ? $"{{\"token\":\"{token}\"}}" : "{\"IsSuccess\":true,\"Result\":[\"o1\"]}");
                    c.Response.StatusCode = ok ? 200 : 401;
                    if (ok) c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            // The private static url field is set by reflection so that the service talks to this
            // listener.
            typeof(ResidentApiService).GetField("url", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, $"http://127.0.0.1:{_port}/");
            _settings.RestaurantId = "r1";

            // With grant off, sign-in is refused. The task must finish within ten seconds and
            // yield null.
            var refused = ResidentApiService.GetOrdersWithoutFiscalInfo();
            Assert.Same(refused, await Task.WhenAny(refused, Task.Delay(10000)));
            Assert.Null(await refused);

            grant = true;
            Assert.Equal(new List<string> { "o1" }, await ResidentApiService.GetOrdersWithoutFiscalInfo());
            // Overwriting the token makes the next order request fail with 401. Getting o1 again
            // shows the service took a fresh token and repeated the request.
            token = "revoked";
            Assert.Equal(new List<string> { "o1" }, await ResidentApiService.GetOrdersWithoutFiscalInfo());
        }
    }
}
