// Stand-in for a Dynamics 365 organisation, which can't be had here: it listens on a loopback prefix,
// admits a request signed in by basic authentication as the one user it is started with, refuses
// every other one, and prints a line a request until it is stopped.
using System;
using System.Net;
using System.Text;

if (args.Length != 3) {
    Console.Error.WriteLine("usage: Organization <prefix> <user> <secret>");
    return 2;
}
var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
string admitted = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
Console.WriteLine("Listening on " + args[0]);
while (true) {
    HttpListenerContext context = listener.GetContext();
    if (context.Request.Headers["Authorization"] != admitted) {
        context.Response.StatusCode = 401;
        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Organization\"");
    }
    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " " + context.Response.StatusCode);
    context.Response.Close();
}
