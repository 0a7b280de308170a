// Stand-in for the Multibank cloud API (a billing service that can't be had here), for runs and tests.
// Start: Multibank.exe <port> <user> <password> <contragent name> <tin_or_pinfl> <tradepoint name> <tradepoint address> <module name>
// and point the program at it: MultibankUrl = http://127.0.0.1:<port>, MultibankUserName / MultibankUserPassword = <user> / <password>.
// Paths (JSON bodies):
//   POST auth/login {username, password}  -> {access_token, refresh_token, cashbox_id}; 401 for any other user
//   POST auth/refresh {refresh_token}     -> new tokens; 401 for an unknown refresh token
//   GET  cashbox/status                   -> {is_blocked: true, billing_info}: the cashbox is always unpaid
//   GET  cashbox/contragent               -> the contragent and trade point given on the command line
//   POST cashbox/operations?method=<name> -> {success: true}; the operation is kept in Operations
// cashbox/* wants "Authorization: Bearer <access_token>", else 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Multibank
{
    public class MultibankServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user, _password;
        private readonly object _contragent;
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();

        /// <summary>Operations received, in order: the method and the JSON body.</summary>
        public List<(string Method, string Json)> Operations { get; } = new List<(string, string)>();

        /// <summary>Billing: this stand-in answers unpaid.</summary>
        protected virtual bool IsPaid => false;

        public MultibankServer(int port, string user, string password, string name, string tin, string tradepointName, string tradepointAddress, string moduleName)
        {
            _user = user;
            _password = password;
            _contragent = new
            {
                is_success = true, name, mailbox_contragent_name = name, tin_or_pinfl = tin,
                tradepoint_name = tradepointName, tradepoint_address = tradepointAddress, module_name = moduleName
            };
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public static void Main(string[] args)
        {
            using (new MultibankServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], args[5], args[6], args[7]))
            {
                Console.WriteLine($"Multibank stand-in on http://127.0.0.1:{args[0]}/, Enter stops it");
                Console.ReadLine();
            }
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception) { return; } // stopped
            try
            {
                lock (this) Answer(context);
            }
            catch (Exception ex)
            {
                Reply(context, 500, new { error = ex.Message });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var json = body.Length > 0 && path.StartsWith("auth/") ? JObject.Parse(body) : null;
            if (path == "auth/login")
            {
                if ((string)json["username"] == _user && (string)json["password"] == _password) Reply(context, 200, NewTokens());
                else Reply(context, 401, new { error = "wrong user or password" });
                return;
            }
            if (path == "auth/refresh")
            {
                var refresh = (string)json?["refresh_token"] ?? "";
                if (_refreshTokens.TryGetValue(refresh, out var access))
                {
                    _refreshTokens.Remove(refresh);
                    _accessTokens.Remove(access);
                    Reply(context, 200, NewTokens());
                }
                else Reply(context, 401, new { error = "unknown refresh token" });
                return;
            }
            var auth = context.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_accessTokens.Contains(auth.Substring(7)))
            {
                Reply(context, 401, new { error = "unauthorized" });
                return;
            }
            switch (context.Request.HttpMethod + " " + path)
            {
                case "GET cashbox/status":
                    Reply(context, 200, IsPaid
                        ? new { is_blocked = false, billing_info = "Оплачено" }
                        : new { is_blocked = true, billing_info = "Касса не оплачена: продлите подписку" });
                    break;
                case "GET cashbox/contragent":
                    Reply(context, 200, _contragent);
                    break;
                case "POST cashbox/operations":
                    JToken.Parse(body);
                    Operations.Add((context.Request.QueryString["method"], body));
                    Reply(context, 200, new { success = true });
                    break;
                default:
                    Reply(context, 404, new { error = "no such path" });
                    break;
            }
        }

        private object NewTokens()
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            _accessTokens.Add(access);
            _refreshTokens[refresh] = access;
            return new { access_token = access, refresh_token = refresh, cashbox_id = "cashbox-" + _user };
        }

        private static void Reply(HttpListenerContext context, int status, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
