using System;
using System.Collections.Generic;
using System.Linq;

namespace ALLADOR.ObdazoIntegration.Libraries {
    /// <summary>
    /// Each key is the list of its spellings that a Dynamics connection string accepts; the first
    /// one is the spelling written. Keys are compared ignoring case.
    /// </summary>
    static class ConnectionConstants {

        public static readonly string[] UserName = { "Username", "User Name", "UserId", "User Id" };
        public static readonly string[] AuthType = { "AuthType", "AuthenticationType" };
        public static readonly string[] IntegratedSecurity = { "Integrated Security", "IntegratedSecurity" };
        static readonly string[] Secrets = { "Password", "ClientSecret" };

        public static Dictionary<string, string> ToConnectionData(string connectionString) {
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in connectionString.Split(';')) {
                // Only the first '=' ends the key: a value such as a secret may hold one too.
                string[] parts = pair.Split('=', 2);
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0])) {
                    tokens[parts[0].Trim()] = parts[1].Trim();
                }
            }
            return tokens;
        }

        public static string ToConnectionString(Dictionary<string, string> tokens) {
            return string.Join(";", tokens.Select(token => token.Key + "=" + token.Value));
        }

        public static bool ContainsToken(Dictionary<string, string> tokens, string[] names) {
            return names.Any(tokens.ContainsKey);
        }

        public static bool TokenEquals(Dictionary<string, string> tokens, string[] names, string value) {
            return names.Any(name => tokens.TryGetValue(name, out string token) && string.Equals(token, value, StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<string, string> RemoveConnectionTokens(Dictionary<string, string> tokens, string[] names) {
            var remaining = new Dictionary<string, string>(tokens, StringComparer.OrdinalIgnoreCase);
            foreach (string name in names) {
                remaining.Remove(name);
            }
            return remaining;
        }

        /// <summary>
        /// The connection string as the log may show it: without its secrets.
        /// </summary>
        public static string RemoveSensibleData(string connectionString) {
            return ToConnectionString(RemoveConnectionTokens(ToConnectionData(connectionString), Secrets));
        }
    }
}
