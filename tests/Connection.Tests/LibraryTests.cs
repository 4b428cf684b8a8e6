using System;
using System.Collections.Generic;
using System.IO;
using ALLADOR.ObdazoIntegration.Libraries;
using WindowsCredentialManager;
using Xunit;

// The credential folder, dynamics.conf and Connection's cached client are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLADOR.ObdazoIntegration.Libraries.Tests {
    public class LibraryTests : IDisposable {

        protected readonly string logPath = Directory.CreateTempSubdirectory().FullName;

        protected string Log => File.ReadAllText(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd") + ".dynamics.log"));

        public virtual void Dispose() {
            Directory.Delete(logPath, true);
        }

        [Fact]
        public void TraceAppendsHeadlineMessageAndBlankLine() {
            Connection.Trace(" Headline ", "message\n", logPath);
            Connection.Trace("Second", "  ", logPath);
            Assert.Equal("Headline\nmessage\n\nSecond\n\n", Log);
            Connection.Trace("Nowhere", string.Empty, Path.Combine(logPath, "missing"));
        }

        [Fact]
        public void LoadFromCredentialStoreReturnsTheStoredSecretOrNull() {
            string key = "Connection.Tests." + Guid.NewGuid();
            Directory.CreateDirectory(GenericCredentials.Folder);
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
            Dictionary<string, string> tokens = ConnectionConstants.ToConnectionData(" Url = http://h/ ;user name=u;Password=a=b;;IntegratedSecurity=True");
            Assert.Equal("Url=http://h/;user name=u;Password=a=b;IntegratedSecurity=True", ConnectionConstants.ToConnectionString(tokens));
            Assert.True(ConnectionConstants.ContainsToken(tokens, ConnectionConstants.UserName));
            Assert.False(ConnectionConstants.ContainsToken(tokens, ConnectionConstants.AuthType));
            Assert.True(ConnectionConstants.TokenEquals(tokens, ConnectionConstants.IntegratedSecurity, "true"));
            Assert.False(ConnectionConstants.TokenEquals(tokens, ConnectionConstants.UserName, "v"));
            Assert.Equal("Url=http://h/;user name=u;Password=a=b", ConnectionConstants.ToConnectionString(ConnectionConstants.RemoveConnectionTokens(tokens, ConnectionConstants.IntegratedSecurity)));
            Assert.Equal("Url=http://h/;clientid=c", ConnectionConstants.RemoveSensibleData("Url=http://h/;password=p;clientid=c;CLIENTSECRET=s"));
        }
    }
}
