// Stand-in for the Insight Services upload endpoint: HTTPS on a loopback port with a self-signed
// certificate made at start, whose SHA-256 hash it prints. POST /upload takes a multipart form (file,
// supportCase) with a Basic credential for the user name it is started with (another gets 401), stores
// the file in the folder it is given and prints what it received.
// Usage: CisStandIn <port> <user name> <folder>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int port = int.Parse(args[0]);
string userName = args[1];
string folder = Directory.CreateDirectory(args[2]).FullName;

using RSA key = RSA.Create(2048);
CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
Console.WriteLine("Certificate SHA-256: " + certificate.GetCertHashString(HashAlgorithmName.SHA256));

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();
app.MapPost("/upload", async (HttpRequest httpRequest) =>
{
    string authorization = httpRequest.Headers.Authorization.ToString();
    string credential = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) : string.Empty;
    if (credential.Split(':')[0] != userName)
    {
        Console.WriteLine("Refused the user '" + credential.Split(':')[0] + "'");
        return Results.Unauthorized();
    }

    IFormCollection form = await httpRequest.ReadFormAsync();
    IFormFile file = form.Files["file"];
    string path = Path.Combine(folder, Path.GetFileName(file.FileName));
    using (FileStream stream = File.Create(path))
    {
        await file.CopyToAsync(stream);
    }

    Console.WriteLine($"Received {file.FileName} ({file.Length} bytes) for support case {form["supportCase"]} from {userName}, stored as {path}");
    return Results.Ok();
});
app.Start();
Console.WriteLine($"Listening on https://127.0.0.1:{port}/upload");
app.WaitForShutdown();
