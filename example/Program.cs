// A caller of the library: connects to Dynamics and, given a key, reads the secret stored under it.
using System;
using ALLADOR.ObdazoIntegration.Libraries;

if (args.Length < 1) {
    Console.Error.WriteLine("usage: example <logFolder> [<key>]");
    return 2;
}
int status = 0;
try {
    Console.WriteLine("Client ready: " + Connection.GetClient(args[0]).IsReady);
} catch (Exception ex) {
    Console.WriteLine("Connecting failed: " + ex.Message);
    status = 1;
}
if (args.Length > 1) {
    Console.WriteLine("Secret under " + args[1] + ": " + (Connection.LoadFromCredentialStore(args[1], args[0]) ?? "(none)"));
}
return status;
