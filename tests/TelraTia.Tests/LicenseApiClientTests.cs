/*
 * Checks how TelraTiaApiClient answers when its API cannot be reached. The constructor binds a
 * listener to port 0 so the system picks a free port, then stops it so nothing listens there. It
 * writes that address into safir-api.json, and Dispose deletes the file again. The tests expect
 * the licence key and the trial to be refused, and verification to report offline mode.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace TelraTia.Tests;

// safir-api.json points the client at a port of this machine where nothing listens, never at 127.0.0.1:5088.
public class LicenseApiClientTests : IDisposable
{
    /// <summary>
    /// The file sits in the test output folder, and the constructor writes it again before each
    /// test.
    /// </summary>
    private readonly string _configPath = Path.Combine(AppContext.BaseDirectory, "safir-api.json");

    public LicenseApiClientTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(_configPath, "{ \"BaseUrl\": \"http://localhost:" + port + "\" }");
    }

    public void Dispose() => File.Delete(_configPath);

    [Fact]
    public async Task LicenseKeyIsRefused()
    {
        // The key must be refused with its status text and the licence must stay inactive.
        var result = await new TelraTiaApiClient().ActivateKeyAsync("TELRA-1234-5678", "2.6.2");

        Assert.Equal("Lisans anahtari gecersiz.", result.Status);
        Assert.False(result.LicenseActive);
    }

    [Fact]
    public async Task UnreachableApiAnswersOfflineAndStartsNoTrial()
    {
        var client = new TelraTiaApiClient();

        var verify = await client.RegisterAndVerifyAsync("2.6.2");
        var trial = await client.StartTrialAsync("Ayşe Yılmaz", "ayse@example.com", "05000000000", "2.6.2");

        // Registering and verifying must report no connection with the offline status text, and
        // starting a trial must be refused.
        Assert.Equal((false, "API: offline, lokal mod"), (verify.Connected, verify.Status));
        Assert.False(verify.LicenseActive);
        Assert.Equal((false, "Kayit bilgileri gecersiz."), (trial.LicenseActive, trial.Status));
    }
}
