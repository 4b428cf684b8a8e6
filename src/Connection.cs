/*
 * Builds a Dynamics CRM service client from a connection string and keeps it for reuse. The string
 * comes from the Windows Credential Manager, or otherwise from a dynamics.conf file beside the
 * assembly. GetClient creates one shared Connection on first use and asks it for a client. A
 * client that is still ready is returned as is; otherwise the string is parsed into tokens, may
 * gain the current user's principal name, and is tried twice, the second time without
 * IntegratedSecurity. Progress and errors go to a daily log under the caller's logPath, and
 * logging failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WindowsCredentialManager;

namespace ALLADOR.ObdazoIntegration.Libraries {
    class Connection {

        /// <summary>
        /// Target name read by the parameterless LoadFromCredentialStore; the stored password holds
        /// the whole connection string, not just a secret.
        /// </summary>
        static readonly string WINDOWS_CREDENTIAL_MANAGER_KEY = "ALLADORDynamicsConnector.Credentials";
        static Connection instance = null;
        /// <summary>
        /// Recomputed on every access from the assembly's directory, so the file must sit next to
        /// the loaded assembly.
        /// </summary>
        private static string CONFIG_FILE {
            get {
                return Path.Combine(AssemblyDirectory, "dynamics.conf");
            }
        }
        private Microsoft.Xrm.Tooling.Connector.CrmServiceClient client = null;

        string userPrincipalName = null;

        private Connection() { }

        /// <summary>
        /// CodeBase is a file URI whose path is escaped, so unescaping turns sequences such as %20
        /// back into spaces before the directory is taken.
        /// </summary>
        static string AssemblyDirectory {
            get {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
        Microsoft.Xrm.Tooling.Connector.CrmServiceClient CreateClient(string logPath) {

            // Connection data is only reloaded when no ready client exists, so changes to the
            // credential or file take effect at the next reconnect.
            if (client != null && client.IsReady) {
                return client;
            }
            string connectionString = ConnectionString(logPath);

            // The old, no longer ready client is disposed before being replaced, here and before
            // the second attempt.
            client?.Dispose();
            client = new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(connectionString);
            // If IntegratedSecurity was not in the stored tokens, the second attempt uses the same
            // string as the first.
            if (client == null || !client.IsReady) {
                Trace("First Connection attempt failed.", "Connection (sensible information removed): " + ConnectionConstants.RemoveSensibleData(connectionString), logPath);
                TraceCrmError(logPath);
                //Erster Connection-Versuch fehlgeschlagen. Den zweiten Versuch ohne IntegratedSecurity starten.
                connectionString = ConnectionString(logPath, false);
                client?.Dispose();
                client = new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(connectionString);
            }
            if (client == null || !client.IsReady) {
                // Zweiter Connection-Versuch ohne IntegratedSecurity fehlgeschlagen.
                Trace("Second Connection attempt failed.", "Connection (sensible information removed): " + ConnectionConstants.RemoveSensibleData(connectionString), logPath);
                TraceCrmError(logPath);
                // This rethrows the exception from the second attempt, or one with its error text
                // where it recorded none. The first attempt's error is only in the log.
                throw client.LastCrmException ?? new Exception(client.LastCrmError);
            }
            return client;
        }

        /// <summary>
        /// Returns the cached client if it is ready, otherwise builds a new one and throws if both
        /// attempts fail.
        /// </summary>
        public static Microsoft.Xrm.Tooling.Connector.CrmServiceClient GetClient(string logPath) {
            if (instance == null) {
                instance = new Connection();
            }
            return instance.CreateClient(logPath);
        }


        /// <summary>
        /// Example: tokens AuthType=AD and IntegratedSecurity=true with no user name gain a user
        /// name from the principal name; with withIntegratedSecurity false, IntegratedSecurity is
        /// also removed before the string is rebuilt.
        /// </summary>
        string ConnectionString(string logPath, bool withIntegratedSecurity = true) {
            Dictionary<string, string> connectionTokens = Load(logPath);

            bool authTypeIsSecret = ConnectionConstants.TokenEquals(connectionTokens, ConnectionConstants.AuthType, "ClientSecret");
            bool integratedSecurityDemanded = ConnectionConstants.TokenEquals(connectionTokens, ConnectionConstants.IntegratedSecurity, "true");

            if (!authTypeIsSecret) {
                // Bei Secret brauchen wir keinen User
                var userPrincipalName = GetUserPrincipalName(logPath);
                // A user name already present in the stored tokens is kept, and an empty principal
                // name adds nothing.
                if (!ConnectionConstants.ContainsToken(connectionTokens, ConnectionConstants.UserName) && !string.IsNullOrWhiteSpace(userPrincipalName)) {
                    Trace("Adding UserPrincipalName to connection string", "UserPrincipalName: " + userPrincipalName, logPath);
                    // The new token is stored under the first alias listed for UserName.
                    connectionTokens.Add(ConnectionConstants.UserName.First(), userPrincipalName);  // Add the UserPrincipalName to the connection string in case
                }
            }

            if (!withIntegratedSecurity && integratedSecurityDemanded) {
                // Nach Konzept der App ist zumindest der erste Versuch, diesen angegeben
                connectionTokens = ConnectionConstants.RemoveConnectionTokens(connectionTokens, ConnectionConstants.IntegratedSecurity);
            }
            return ConnectionConstants.ToConnectionString(connectionTokens);
        }

        /// <summary>
        /// The credential store takes precedence; an empty or whitespace-only result from it falls
        /// back to the file, and if both are blank this throws.
        /// </summary>
        static Dictionary<string, string> Load(string logPath) {
            string connectionString = LoadFromCredentialStore(logPath);
            if (string.IsNullOrWhiteSpace(connectionString)) {
                connectionString = LoadFromFile(logPath);
            }

            if (!string.IsNullOrWhiteSpace(connectionString)) {
                return ConnectionConstants.ToConnectionData(connectionString);
            }
            throw new ArgumentNullException("No connection data found, neither by the Windows Credential Manager key " + WINDOWS_CREDENTIAL_MANAGER_KEY + " nor by the file named " + CONFIG_FILE + ".");
        }

        /// <summary>
        /// Any failure, including a missing entry, is logged and turned into null so that Load can
        /// try the file.
        /// </summary>
        static string LoadFromCredentialStore(string logPath) {
            Trace("Trying to read key \"" + WINDOWS_CREDENTIAL_MANAGER_KEY + "\" from Windows Credential Manager...", string.Empty, logPath);
            try {
                var credential = new GenericCredentials(WINDOWS_CREDENTIAL_MANAGER_KEY);
                credential.Load();
                return credential.Password.ToUnsecureString();
            } catch (Exception) {
                Trace("No credential key " + WINDOWS_CREDENTIAL_MANAGER_KEY + " found in Windows Credential Manager...", string.Empty, logPath);
                return null;
            }
        }

        /// <summary>
        /// Same lookup for any caller-supplied target name, with the same null result on failure.
        /// </summary>
        public static string LoadFromCredentialStore(string key, string logPath) {
            Trace("Trying to read key \"" + key + "\" from Windows Credential Manager...", string.Empty, logPath);
            try {
                var credential = new GenericCredentials(key);
                credential.Load();
                return credential.Password.ToUnsecureString();
            } catch (Exception) {
                Trace("No credential key " + key + " found in Windows Credential Manager...", string.Empty, logPath);
                return null;
            }
        }

        /// <summary>
        /// Returns the trimmed file content, or null when the file is missing or cannot be read,
        /// logging which case occurred.
        /// </summary>
        static string LoadFromFile(string logPath) {
            if (!File.Exists(CONFIG_FILE)) {
                Trace("File not found", "File '" + CONFIG_FILE + "' is missing. Use either Windows Credential Manager or this file.", logPath);
                return null;
            }
            try {
                using (StreamReader conf = new StreamReader(CONFIG_FILE)) {
                    Trace("Reading connection file " + CONFIG_FILE + "...", string.Empty, logPath);
                    return conf.ReadToEnd().Trim();
                }
            } catch (Exception) {
                Trace("Error accessing file", "File '" + CONFIG_FILE + "' cannot be read. Maybe acces rights to this file are missing", logPath);
                return null;
            }
        }

        /// <summary>
        /// The field doubles as a cache: null means not yet queried, while an empty string means
        /// queried with no usable result, and both are returned without a new lookup.
        /// </summary>
        string GetUserPrincipalName(string logPath) {
            if (userPrincipalName != null) {
                Trace("UserPrincipalName already read.", string.Empty, logPath);
                return userPrincipalName;
            }
            try {
                Trace("Trying to read UserPrincipalName from Active Directory...", string.Empty, logPath);
                // A missing principal name is stored as empty so that the lookup is not repeated.
                userPrincipalName = UserPrincipal.Current.UserPrincipalName ?? string.Empty;
            } catch (Exception) {
                Trace("Failed to read UserPrincipalName...", "Storing empty value to prevent retries.", logPath);
                userPrincipalName = string.Empty; // We don't want to repeatedly query the further stuff
            }
            return userPrincipalName;
        }
        /// <summary>
        /// Appends the headline, the optional message and a blank separator line to one file per
        /// local day, named by the eight-digit date plus .dynamics.log; any error, including a bad
        /// path or null headline, is ignored so that logging never stops a connection attempt.
        /// </summary>
        public static void Trace(string headline, string message, string logPath) {
            try {
                StringBuilder traceMessage = new StringBuilder();
                traceMessage.AppendLine(headline.Trim());
                if (!string.IsNullOrWhiteSpace(message)) {
                    traceMessage.AppendLine(message.Trim());
                }
                File.AppendAllText(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd'.dynamics.log'")), traceMessage.AppendLine().ToString(), Encoding.UTF8);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Reads the current client's last error text, then its last exception's message and stack,
        /// then one level of inner exception; it depends on the client field having been assigned.
        /// </summary>
        public void TraceCrmError(string logPath) {
            Trace("LastCrmError", client.LastCrmError, logPath);
            if (client.LastCrmException == null) { return; }
            var stack = string.IsNullOrEmpty(client.LastCrmException.StackTrace) ? string.Empty : client.LastCrmException.StackTrace.Trim();
            Trace("LastCrmException", client.LastCrmException.Message + "\r\n" + stack, logPath);
            if (client.LastCrmException.InnerException == null) { return; }
            stack = string.IsNullOrEmpty(client.LastCrmException.InnerException.StackTrace) ? string.Empty : client.LastCrmException.InnerException.StackTrace.Trim();
            Trace("LastInnerCrmException", client.LastCrmException.InnerException.Message + "\r\n" + stack, logPath);
        }
    }
}
