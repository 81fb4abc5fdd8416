// Stand-in for Microsoft Graph (v1.0 and beta), the identity platform's token endpoint
// (login.microsoftonline.com, a sign-in service) and the connectivity probe (clients3.google.com/generate_204),
// so that the project runs on machines that cannot reach them. HTTPS on 127.0.0.1:443 with a self-signed
// certificate made at start for the three host names; state in memory, loaded from a tenant file.
// Usage: GraphStub <tenant.json> <certificate.pem to write>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using GraphStub;

var store = new GraphStore(JsonNode.Parse(File.ReadAllText(args[0])).AsObject());
var certificate = MakeCertificate("graph.microsoft.com", "login.microsoftonline.com", "clients3.google.com");
File.WriteAllText(args.Length > 1 ? args[1] : "graphstub.pem", certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = null;
    options.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.Run(store.Handle);
app.Run();

static X509Certificate2 MakeCertificate(params string[] hosts)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in hosts)
    {
        names.AddDnsName(host);
    }
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
