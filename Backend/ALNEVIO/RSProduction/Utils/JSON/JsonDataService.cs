/*
 * Sends JSON requests to the installation's data URL with one HttpClient and parses each answer
 * into a JToken. Configure builds the URL and client; the constructor calls it, and it can be
 * called again later. Every request goes through Send, which deals with a permanent redirect once
 * and throws on any other status that is not a success. CreateItem and ExecuteWebhook return
 * tasks, while UpdateItem and GetItems block until the answer arrives.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ALNEVIO.RSProduction.Utils.JSON
{
    public class JSONParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class PermanentRedirectEventArgs : EventArgs
    {
        public string NewLocationUrl { get; set; }
    }

    /// <summary>
    /// Client of the "Data" web service at one installation's data URL: items are created
    /// (POST items), updated (PUT items) and read by entity type and filter (GET items), and
    /// webhooks run (POST webhook). Answers are JSON, read dynamically. When the service answers
    /// with a permanent redirect, PermanentRedirect is raised and the request is sent again.
    /// </summary>
    public class JsonDataService
    {
        private HttpClient client;
        private string url;
        private string installation;

        public event EventHandler<PermanentRedirectEventArgs> PermanentRedirect;

        public JsonDataService(string url, string installation, int timeoutSeconds, bool proxyEnabled, string proxyAddress, int proxyPort)
        {
            Configure(url, installation, timeoutSeconds, proxyEnabled, proxyAddress, proxyPort);
        }

        public void Configure(string url, string installation, int timeoutSeconds, bool proxyEnabled, string proxyAddress, int proxyPort)
        {
            this.url = url.TrimEnd('/') + "/";
            this.installation = installation;
            // Automatic redirects are turned off so that Send sees 301 and 308 answers itself.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = proxyEnabled };
            if (proxyEnabled)
                handler.Proxy = new WebProxy(proxyAddress, proxyPort);
            // Later requests use this client; requests already sent keep the client that sent
            // them.
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        public Task<dynamic> CreateItem(string json)
        {
            return Send(HttpMethod.Post, "items", json);
        }

        public dynamic UpdateItem(string json)
        {
            // Blocks on the task; a failure arrives wrapped in an AggregateException.
            return Send(HttpMethod.Put, "items", json).Result;
        }

        public IEnumerable<dynamic> GetItems(Guid entityType, string filter)
        {
            // The filter is escaped so that "&" or "=" inside it stays in the value; a null filter
            // makes EscapeDataString throw. The answer is expected to be a JSON array, whose
            // elements are JTokens.
            return Send(HttpMethod.Get, $"items?entityType={entityType}&filter={Uri.EscapeDataString(filter)}", null).Result;
        }

        public string BuildWebhookBody(string webhookId, JSONParameter[] parameters)
        {
            // For example
            // {"WebhookID":"w1","Installation":"…","Parameters":[{"Name":"a","Value":1}]}.
            return JsonConvert.SerializeObject(new { WebhookID = webhookId, Installation = installation, Parameters = parameters });
        }

        public Task<dynamic> ExecuteWebhook(string body)
        {
            return Send(HttpMethod.Post, "webhook", body);
        }

        private async Task<dynamic> Send(HttpMethod method, string path, string json)
        {
            var response = await client.SendAsync(BuildRequest(method, path, json));
            // Only 301 and 308 are handled; a 302 or 307 reaches EnsureSuccessStatusCode and
            // throws HttpRequestException.
            if (response.StatusCode == HttpStatusCode.MovedPermanently || response.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                // Location may be relative, so it is resolved against the URI that was asked.
                var location = new Uri(response.RequestMessage.RequestUri, response.Headers.Location);
                PermanentRedirect?.Invoke(this, new PermanentRedirectEventArgs { NewLocationUrl = location.ToString() });
                // The retry rebuilds the request from the url and client fields, so it reaches the
                // new location only if a handler called Configure with it; otherwise the same
                // address is asked again. A request message cannot be sent twice, hence the new
                // one. There is only one retry, so a second redirect fails below.
                response = await client.SendAsync(BuildRequest(method, path, json));
            }
            response.EnsureSuccessStatusCode();
            // An empty or non-JSON body makes JToken.Parse throw.
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        private HttpRequestMessage BuildRequest(HttpMethod method, string path, string json)
        {
            var request = new HttpRequestMessage(method, url + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }
    }
}
