/*
 * Starts a local HTTPS site script once for the test class and runs InstallCore.Check against it.
 * The tests check that the connected flag turns on only after a report, and that a wrong token, a
 * wrong path and a wrong room each fail in their own way. Pairings are written as files and read
 * back through ReadPairing, so they pass the same validation as a real import.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TorsaTec;
using Xunit;

// Starts stubs/site.py, the stand-in website, for the checks below.
public sealed class Site : IDisposable
{
    public readonly string Url;
    readonly Process process;
    public Site()
    {
        // Binding port 0 lets the OS choose a free loopback port; the listener is stopped so the
        // script can bind that port itself.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Url = "https://localhost:" + port;
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "site.py") + "\" " + port + " \"" + InstallTests.PairingFile(Url, "350353") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the script prints its first line, so the tests do not send requests before
        // it is listening.
        process.StandardOutput.ReadLine();
        // The stand-in's certificate is self-signed; trust exactly that certificate.
        string hash = new X509Certificate(Path.Combine(stubs, "site.crt")).GetCertHashString();
        // The callback is process-wide and accepts only a certificate whose hash equals that of
        // site.crt.
        ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == hash;
    }
    public void Dispose() { process.Kill(); }
}

public class CheckTests : IClassFixture<Site>
{
    readonly Site site;
    public CheckTests(Site site) { this.site = site; }
    Dictionary<string, object> Pairing(string url, string room = "350353", string token = "t1") { return InstallCore.ReadPairing(InstallTests.PairingFile(url, room, token)); }
    /// <summary>
    /// Check lets an error status escape as a WebException; this unwraps it and returns the HTTP
    /// status code.
    /// </summary>
    static int Status(Func<object> f) { return (int)((HttpWebResponse)Assert.Throws<WebException>(f).Response).StatusCode; }

    [Fact]
    public void CheckIsConnectedOnlyAfterAForwarderReport()
    {
        Dictionary<string, object> p = Pairing(site.Url);
        Assert.Equal("False", InstallCore.Text(InstallCore.Check(p), "connected"));
        using (WebClient c = new WebClient()) { c.Headers[HttpRequestHeader.Authorization] = "Bearer t1"; c.UploadString(site.Url + "/api/live-bridge/report", ""); }
        Assert.Equal("True", InstallCore.Text(InstallCore.Check(p), "connected"));
    }

    [Fact]
    public void CheckFailsForUnknownTokenMissingPathAndOtherRoom()
    {
        Assert.Equal(401, Status(() => InstallCore.Check(Pairing(site.Url, token: "other"))));
        Assert.Equal(404, Status(() => InstallCore.Check(Pairing(site.Url + "/old/"))));
        // Room "1" still gets a normal HTTP reply, but its room differs from the pairing's, so the
        // failure comes from the mismatch check rather than from the web request.
        Exception e = Assert.ThrowsAny<Exception>(() => InstallCore.Check(Pairing(site.Url, "1")));
        Assert.IsNotType<WebException>(e);
    }
}
