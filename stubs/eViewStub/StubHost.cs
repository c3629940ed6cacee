// Starts the stand-ins over loopback: the account API and sign-in providers on one HTTP port, the
// control server on a TLS port and its UDP relay. Used by Program and by the tests.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace eViewStub;

public sealed class StubHost : IAsyncDisposable
{
    private WebApplication app = null!;
    public StubState State { get; private set; } = null!;
    public StubControlServer Control { get; private set; } = null!;
    public string ApiUrl { get; private set; } = "";

    /// <summary>
    /// Port 0 takes a free port. The TLS certificate and key are read from certDir, or made there
    /// (self-signed, for localhost and 127.0.0.1) when missing.
    /// </summary>
    public static async Task<StubHost> StartAsync(string dataDir, string certDir, int apiPort = 0, int controlPort = 0, int udpPort = 0)
    {
        var host = new StubHost { State = StubState.Load(dataDir) };
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, apiPort));
        host.app = builder.Build();
        StubApi.Map(host.app, host.State);
        await host.app.StartAsync();
        host.ApiUrl = host.app.Urls.First().Replace("[::1]", "127.0.0.1");
        host.Control = new StubControlServer(host.State, LoadOrCreateCertificate(certDir), controlPort, udpPort);
        host.Control.Start();
        return host;
    }

    public static X509Certificate2 LoadOrCreateCertificate(string certDir)
    {
        string certPath = Path.Combine(certDir, "cert.pem"), keyPath = Path.Combine(certDir, "key.pem");
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            Directory.CreateDirectory(certDir);
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(certPath, created.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        }
        return X509Certificate2.CreateFromPemFile(certPath, keyPath);
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await Control.DisposeAsync();
        await app.DisposeAsync();
    }
}
