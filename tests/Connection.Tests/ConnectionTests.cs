using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using ALLADOR.ObdazoIntegration.Libraries;
using WindowsCredentialManager;
using Xunit;

// The credential folder, dynamics.conf and Connection's cached client are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLADOR.ObdazoIntegration.Libraries.Tests {
    public class ConnectionTests : IDisposable {

        static readonly string ConfigFile = Path.Combine(Path.GetDirectoryName(typeof(Connection).Assembly.Location), "dynamics.conf");
        static readonly string StoredConnection = Path.Combine(GenericCredentials.Folder, "ALLADORDynamicsConnector.Credentials");

        /// <summary>
        /// xUnit builds a new instance for each case, so each case gets a fresh log folder.
        /// </summary>
        readonly string logPath = Directory.CreateTempSubdirectory().FullName;
        Process organization;

        /// <summary>
        /// The name is the current date as yyyyMMdd followed by .dynamics.log.
        /// </summary>
        string Log => File.ReadAllText(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd") + ".dynamics.log"));

        public ConnectionTests() {
            // Each case connects anew rather than getting the client that an earlier case kept.
            typeof(Connection).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Directory.CreateDirectory(GenericCredentials.Folder);
        }

        public void Dispose() {
            // The process is null in cases that never start an organisation.
            organization?.Kill();
            File.Delete(ConfigFile);
            File.Delete(StoredConnection);
            Directory.Delete(logPath, true);
        }

        /// <summary>
        /// Starts the stand-in organisation on a free loopback port, admitting user u with secret s.
        /// </summary>
        string StartOrganization() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            organization = Process.Start(new ProcessStartInfo("dotnet") {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Organization.dll"), url, "u", "s" },
                RedirectStandardOutput = true
            });
            organization.StandardOutput.ReadLine();  // "Listening on ..." once it takes requests
            return url;
        }

        [Fact]
        public void FileConnectionIsRetriedWithoutIntegratedSecurityAndKept() {
            // With Integrated Security=True the client sends no basic header and gets a 401, so
            // success shows that a second attempt without that token used u and s.
            File.WriteAllText(ConfigFile, "Url=" + StartOrganization() + ";Integrated Security=True;User Name=u;Password=s\n");
            var client = Connection.GetClient(logPath);
            Assert.True(client.IsReady);
            // The second call must return the kept client, not a new one.
            Assert.Same(client, Connection.GetClient(logPath));
            Assert.Contains("First Connection attempt failed.", Log);
            Assert.DoesNotContain("Second Connection attempt failed.", Log);
            Assert.DoesNotContain("Password", Log);
            Assert.Contains("UserPrincipalName already read.", Log);
        }

        [Fact]
        public void StoredClientSecretIsUsedBeforeTheFile() {
            string url = StartOrganization();
            File.WriteAllText(ConfigFile, "Url=" + url + ";Username=u;Password=wrong");
            File.WriteAllText(StoredConnection, "Url=" + url + ";AuthType=clientsecret;ClientId=u;ClientSecret=s");
            Assert.True(Connection.GetClient(logPath).IsReady);
            Assert.DoesNotContain("attempt failed", Log);
            Assert.DoesNotContain("UserPrincipalName", Log);
        }

        [Fact]
        public void RefusedConnectionThrowsAfterLoggingBothAttempts() {
            File.WriteAllText(ConfigFile, "Url=" + StartOrganization() + ";Username=u;Password=wrong");
            // EnsureSuccessStatusCode throws an HttpRequestException whose message carries the
            // 401.
            Assert.Contains("401", Assert.Throws<HttpRequestException>(() => Connection.GetClient(logPath)).Message);
            Assert.Contains("First Connection attempt failed.", Log);
            Assert.Contains("Second Connection attempt failed.", Log);
            File.WriteAllText(ConfigFile, "Username=u;Password=s");
            // A Url-less string fails with an error text only, and the library is expected to
            // throw it as a plain Exception; Assert.Throws needs that exact type.
            Assert.Equal("The connection string has no Url.", Assert.Throws<Exception>(() => Connection.GetClient(logPath)).Message);
        }

        [Fact]
        public void NoConnectionDataThrowsArgumentNull() {
            // Dispose removed both sources, so neither file exists here.
            Assert.Throws<ArgumentNullException>(() => Connection.GetClient(logPath));
        }

        [Fact]
        public void TraceAppendsHeadlineMessageAndBlankLine() {
            Connection.Trace(" Headline ", "message\n", logPath);
            Connection.Trace("Second", "  ", logPath);
            // The headline and message are trimmed and a blank line closes each entry; a
            // whitespace-only message adds no line of its own.
            Assert.Equal("Headline\nmessage\n\nSecond\n\n", Log);
            // A missing log folder must not throw.
            Connection.Trace("Nowhere", string.Empty, Path.Combine(logPath, "missing"));
        }

        [Fact]
        public void LoadFromCredentialStoreReturnsTheStoredSecretOrNull() {
            string key = "Connection.Tests." + Guid.NewGuid();
            // The '=' and ';' show the secret comes back exactly as stored.
            File.WriteAllText(Path.Combine(GenericCredentials.Folder, key), "s3cret=;");
            try {
                Assert.Equal("s3cret=;", Connection.LoadFromCredentialStore(key, logPath));
            } finally {
                File.Delete(Path.Combine(GenericCredentials.Folder, key));
            }
            Assert.Null(Connection.LoadFromCredentialStore(key, logPath));
            Assert.Contains("No credential key " + key + " found", Log);
        }

        [Fact]
        public void ConnectionDataIsParsedMatchedAndWrittenBack() {
            // Keys and values are trimmed, Password keeps a=b because only the first '=' splits,
            // and the empty segment is dropped.
            Dictionary<string, string> tokens = ConnectionConstants.ToConnectionData(" Url = http://h/ ;user name=u;Password=a=b;;IntegratedSecurity=True");
            Assert.Equal("Url=http://h/;user name=u;Password=a=b;IntegratedSecurity=True", ConnectionConstants.ToConnectionString(tokens));
            Assert.True(ConnectionConstants.ContainsToken(tokens, ConnectionConstants.UserName));
            Assert.False(ConnectionConstants.ContainsToken(tokens, ConnectionConstants.AuthType));
            Assert.True(ConnectionConstants.TokenEquals(tokens, ConnectionConstants.IntegratedSecurity, "true"));
            Assert.False(ConnectionConstants.TokenEquals(tokens, ConnectionConstants.UserName, "v"));
            Assert.Equal("Url=http://h/;user name=u;Password=a=b", ConnectionConstants.ToConnectionString(ConnectionConstants.RemoveConnectionTokens(tokens, ConnectionConstants.IntegratedSecurity)));
            // Keys match ignoring case, so password and CLIENTSECRET are both removed.
            Assert.Equal("Url=http://h/;clientid=c", ConnectionConstants.RemoveSensibleData("Url=http://h/;password=p;clientid=c;CLIENTSECRET=s"));
        }
    }
}
