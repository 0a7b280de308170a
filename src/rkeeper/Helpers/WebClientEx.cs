/*
 * Extends WebClient with a Timeout in milliseconds, 60 seconds by default, which is copied onto
 * every WebRequest it creates. Two factory methods also set the base address, and one of them
 * optionally sets credentials.
 */
using System;
using System.Net;

namespace rkeeper.Helpers
{
    public class WebClientEx : WebClient
    {
        private const int Default_Timeout = 60 * 1000;

        public int Timeout { get; set; }

        public WebClientEx()
        {
            Timeout = Default_Timeout;
        }

        public WebClientEx(int timeout)
        {
            Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Applied per request, so changing Timeout affects only requests created after the
            // change.
            request.Timeout = Timeout;
            return request;
        }

        public static WebClientEx GetWebClient(string url, string login, string password, int? timeout = null)
        {

            var webClient = timeout is null ? new WebClientEx() : new WebClientEx((int)timeout);
            webClient.BaseAddress = url;
            if(!String.IsNullOrWhiteSpace(login) && !String.IsNullOrWhiteSpace(password))
            {
                // In WebClient, setting UseDefaultCredentials replaces Credentials, so it must
                // come before the explicit NetworkCredential or that credential would be
                // discarded.
                webClient.UseDefaultCredentials = true;
                webClient.Credentials = new NetworkCredential(login, password);
            }
            return webClient;
        }

        public static WebClientEx GetWebClient(string url, int? timeout = null)
        {
            return timeout is null ? new WebClientEx() { BaseAddress = url} : new WebClientEx((int)timeout) { BaseAddress = url};
        }
    }
}
