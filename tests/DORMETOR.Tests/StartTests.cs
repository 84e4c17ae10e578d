/*
 * These tests run the server through the in-process TestServer, and also as a separate dotnet
 * process on dormetor-server.dll. They check that a first start writes default settings and serves
 * the update status and the local CA over HTTP, with HTTPS when a port is given. They also check
 * that a malformed settings file ends the process with exit code 2. With HOME pointed at a temp
 * folder, data must go under the home folder and not the working directory. A second server on a
 * port already in use must throw.
 */
using System.Diagnostics;
using System.Text.Json;
using DORMETOR.App;
using DORMETOR.App.Hosting;
using DORMETOR.Core.Settings;

namespace DORMETOR.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_CreatesDefaultSettings_AndServesUpdateStatusOverHttpAndHttps()
    {
        var https = TestServer.FreePort();
        using var s = new TestServer(st => st.HttpsPort = https);
        Assert.Contains("\"listenPort\"", File.ReadAllText(Path.Combine(s.Folder, "settings.json")));

        using var status = JsonDocument.Parse(await s.Http.GetStringAsync("api/update"));
        Assert.Equal(s.Server.Version, status.RootElement.GetProperty("current").GetString());

        // The local server certificate is not in any system trust store. The handler therefore
        // accepts any certificate that has a subject.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert!.Subject.Length > 0 };
        using var tls = new HttpClient(handler);
        var page = await tls.GetAsync($"https://127.0.0.1:{https}/api/update");
        Assert.True(page.IsSuccessStatusCode);
        var ca = await s.Http.GetByteArrayAsync("ca.crt");
        // The CA served at /ca.crt must carry the simple name "DORMETOR local CA".
        Assert.Equal("DORMETOR local CA", System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(ca).GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
    }

    [Fact]
    public void Start_WithBrokenSettingsFile_ExitsWith2()
    {
        var folder = Directory.CreateTempSubdirectory("dormetor-").FullName;
        var settings = Path.Combine(folder, "settings.json");
        File.WriteAllText(settings, "{ \"listenPort\": ");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dormetor-server.dll"));
        start.ArgumentList.Add("--settings");
        start.ArgumentList.Add(settings);
        using var p = Process.Start(start)!;
        // Standard error is read to its end before waiting, so the wait only begins once the
        // process has closed that stream.
        var error = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(2, p.ExitCode);
        // Exit code 2 together with a "not valid" message marks a settings file that cannot be
        // parsed.
        Assert.Contains("not valid", error);
    }

    [Fact]
    public async Task Start_OnAFreshAccount_KeepsItsDataInTheHomeFolder_AndServesTheCa()
    {
        var home = Directory.CreateTempSubdirectory("dormetor-home-").FullName;
        var cwd = Directory.CreateTempSubdirectory("dormetor-cwd-").FullName;
        var settings = Path.Combine(cwd, "settings.json");
        var port = TestServer.FreePort();
        File.WriteAllText(settings, $$"""{ "listenPort": {{port}}, "httpsPort": {{TestServer.FreePort()}}, "checkUpdates": false }""");
        // Setting HOME to a temp folder lets the test see where per-user data lands. The map data
        // URL points at loopback port 1.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = cwd, Environment = { ["HOME"] = home, ["DORMETOR_MAPDATAURL"] = "http://127.0.0.1:1" } };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dormetor-server.dll"));
        start.ArgumentList.Add("--settings");
        start.ArgumentList.Add(settings);
        using var p = Process.Start(start)!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            // The loop polls /ca.crt every 100 ms, up to 300 tries (about 30 s), until the process
            // answers. A failed request counts as not ready.
            for (var i = 0; !(await http.GetAsync("ca.crt").ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode)); i++)
            {
                Assert.True(i < 300, "no /ca.crt");
                await Task.Delay(100);
            }
            // Certificates land under HOME/.local/share/DORMETOR, and no DORMETOR folder appears
            // in the working directory.
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "DORMETOR", "certificates", "ca.crt")));
            Assert.False(Directory.Exists(Path.Combine(cwd, "DORMETOR")));
        }
        finally { p.Kill(true); }
    }

    [Fact]
    public void Start_OnATakenPort_Throws()
    {
        using var s = new TestServer();
        var options = StartOptions.Parse(["--headless"]);
        options.DataFolder = s.Folder;
        // The second server reuses the first one's listen port, so its Start must fail with an
        // IOException.
        using var second = new DormetorServer(new AppSettings { ListenPort = s.Settings.ListenPort, HttpsPort = -1 }, options);
        Assert.ThrowsAny<IOException>(second.Start);
    }
}
