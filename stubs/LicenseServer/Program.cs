// A stand-in for the maker's license server, which can't be had here. It speaks LicenseClient's
// protocol on http://127.0.0.1:<port> and always refuses: a checkout stays unpaid, every key and
// token is unknown, and it keeps no preview starts. Nothing can be bought or activated through it.
//
//   dotnet run --project stubs/LicenseServer -- 5080
//   SESSIONSPRO_LICENSE_SERVER=http://127.0.0.1:5080/
using System.Net;
using System.Text;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LicenseServer <port>");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"License server stand-in on http://127.0.0.1:{port}/ — it refuses everything.");

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
    Console.WriteLine($"{context.Request.HttpMethod} {path}");
    var (status, type, body) = path switch
    {
        "/buy" => (200, "text/html", "<!doctype html><title>Stand-in</title><p>This is a stand-in for the license server. Nothing can be bought here."),
        "/claim" => (200, "application/json", """{"key":null}"""),
        "/evaluation" => (404, "application/json", """{"error":"evaluation_unknown","message":"The stand-in license server keeps no preview starts."}"""),
        "/activate" or "/deactivate" or "/validate" or "/device-pack" =>
            (404, "application/json", """{"error":"key_not_found","message":"The stand-in license server knows no license keys."}"""),
        _ => (404, "application/json", """{"error":"not_found","message":"No such request."}"""),
    };
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = type + "; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
