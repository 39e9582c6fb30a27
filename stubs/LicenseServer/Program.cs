// Stands in for the licence server (activate, trial, retrieve), which cannot be had. It grants
// nothing: every serial, every trial and every retrieval is refused. Point the app's
// LicenseServerUrl setting at the address it prints (only a Debug build reads it).
using System.Net;
using System.Text;

string prefix = args.Length > 0 ? args[0] : "http://localhost:5099/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Refusing licence server on {prefix}");

byte[] refusal = Encoding.UTF8.GetBytes(
    """{"status":"refused","success":false,"message":"This stand-in licence server refuses every request."}""");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}: refused");
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
