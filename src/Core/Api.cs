using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvlaRio.Core.Api
{
    public sealed class SetupStart
    {
        public string Company;
        public string Token;
        public SetupServer Server;
        public List<SetupMailbox> Mailboxes = new List<SetupMailbox>();
    }

    public sealed class SetupMailbox
    {
        public string Address;

        public override string ToString() => Address;
    }

    /// <summary>DavUrl serves calendar and contacts.</summary>
    public sealed class SetupServer
    {
        public string ImapHost;
        public int ImapPort;
        public bool ImapTls;
        public string SmtpHost;
        public int SmtpPort;
        public string DavUrl;
    }

    public sealed class SetupAccounts
    {
        public SetupServer Server;
        public List<SetupAccount> Accounts = new List<SetupAccount>();
    }

    public sealed class SetupAccount
    {
        public string Address;
        public string Password;
        public SetupServer Server;
        public AddinLogin Addin;
        public string AddinError;
    }

    public sealed class AddinLogin
    {
        public string Token;
    }

    /// <summary>A non-success answer; UserMessage is the server's own message, else a plain one.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int status, string body) : base("HTTP " + status + ": " + body)
        {
            try { UserMessage = (string)JObject.Parse(body)["message"]; }
            catch (JsonException) { }
            if (string.IsNullOrEmpty(UserMessage)) UserMessage = "Der Server hat die Anfrage abgelehnt (HTTP " + status + ").";
        }

        public string UserMessage { get; }
    }

    public sealed class ApiClient : IDisposable
    {
        private readonly HttpClient _http;

        public ApiClient(string server, string token, HttpMessageHandler handler, TimeSpan timeout)
        {
            _http = new HttpClient(handler ?? new HttpClientHandler());
            _http.BaseAddress = new Uri(server.TrimEnd('/') + "/");
            _http.Timeout = timeout;
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public Task<SetupStart> SetupStartAsync(CancellationToken ct) => ReadAsync<SetupStart>(_http.GetAsync("api/setup/start", ct));

        public Task<SetupAccounts> SetupAccountsAsync(IEnumerable<string> addresses, string device, CancellationToken ct)
        {
            string json = JsonConvert.SerializeObject(new { addresses, device });
            return ReadAsync<SetupAccounts>(_http.PostAsync("api/setup/accounts", new StringContent(json, Encoding.UTF8, "application/json"), ct));
        }

        private static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> sending)
        {
            using (HttpResponseMessage response = await sending)
            {
                string answer = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, answer);
                return JsonConvert.DeserializeObject<T>(answer);
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
