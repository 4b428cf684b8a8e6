// Stand-in for Microsoft.Xrm.Tooling.Connector's CrmServiceClient: its package,
// Microsoft.CrmSdk.XrmTooling.CoreAssembly, restores in no served version and runs on .NET Framework
// only. Like the real one it signs in at once, here by an HTTP GET to the organisation at the
// connection string's Url, and keeps the error instead of throwing it.
using System;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Microsoft.Xrm.Tooling.Connector {
    public class CrmServiceClient : IDisposable {

        public bool IsReady { get; private set; }
        public string LastCrmError { get; private set; } = string.Empty;
        public Exception LastCrmException { get; private set; }

        public CrmServiceClient(string connectionString) {
            try {
                var tokens = new DbConnectionStringBuilder { ConnectionString = connectionString };
                string Token(params string[] names) => names.Where(tokens.ContainsKey).Select(name => tokens[name].ToString()).FirstOrDefault();
                if (Token("Url") == null) {
                    // A connection string that names no organisation fails with an error text alone, no exception.
                    LastCrmError = "The connection string has no Url.";
                    return;
                }
                bool integrated = string.Equals(Token("Integrated Security", "IntegratedSecurity"), "true", StringComparison.OrdinalIgnoreCase);
                // Integrated security offers only the current user's own credentials, never a name and password.
                using var http = new HttpClient(new HttpClientHandler { UseDefaultCredentials = integrated });
                var request = new HttpRequestMessage(HttpMethod.Get, Token("Url"));
                if (!integrated) {
                    string domain = Token("Domain");
                    string user = string.Equals(Token("AuthType", "AuthenticationType"), "ClientSecret", StringComparison.OrdinalIgnoreCase)
                        ? Token("ClientId") + ":" + Token("ClientSecret")
                        : (string.IsNullOrEmpty(domain) ? string.Empty : domain + "\\") + Token("Username", "User Name", "UserId", "User Id") + ":" + Token("Password");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
                }
                http.Send(request).EnsureSuccessStatusCode();
                IsReady = true;
            } catch (Exception ex) {
                LastCrmError = ex.Message;
                LastCrmException = ex;
            }
        }

        // Each sign-in releases its own HTTP connection, so a client holds nothing to release.
        public void Dispose() { }
    }
}
