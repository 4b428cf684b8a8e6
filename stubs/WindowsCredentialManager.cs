// Stand-in for the package WindowsCredentialManager, which NuGet does not serve, over a Windows
// Credential Manager that Linux does not have. The user's credential vault is one folder,
// WindowsCredentialManager under the user's application-data folder (~/.config on Linux), with one
// file per target name that holds the target's secret as it is.
using System;
using System.IO;
using System.Net;
using System.Security;

namespace WindowsCredentialManager {
    public class GenericCredentials {

        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsCredentialManager");

        readonly string target;

        public GenericCredentials(string target) {
            this.target = target;
        }

        public SecureString Password { get; private set; }

        /// <summary>
        /// Throws, as the vault does, when the target has no entry.
        /// </summary>
        public void Load() {
            Password = new NetworkCredential(string.Empty, File.ReadAllText(Path.Combine(Folder, target))).SecurePassword;
        }
    }

    public static class SecureStringExtensions {
        public static string ToUnsecureString(this SecureString secret) {
            return new NetworkCredential(string.Empty, secret).Password;
        }
    }
}
