using System.Net;
using System.Net.Sockets;
using DORMETOR.App;
using DORMETOR.App.Hosting;
using DORMETOR.Core.Settings;

namespace DORMETOR.Tests;

/// <summary>The real server on a free loopback port, with its settings and data in a temp folder.</summary>
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Start uses a settings file that LoadOrCreate makes in a new temp folder, on a free loopback
    /// port. HTTPS, update checks and outside map data are switched off, and the optional configure
    /// callback can change any of that before the server starts. Http is bound to the listen port
    /// for relative requests.
    /// </summary>
    public TestServer(Action<AppSettings>? configure = null, params string[] args)
    {
        Folder = Directory.CreateTempSubdirectory("dormetor-").FullName;
        var options = StartOptions.Parse(["--headless", "--settings", Path.Combine(Folder, "settings.json"), .. args]);
        options.DataFolder = Folder;
        Settings = AppSettings.LoadOrCreate(options.SettingsPath);
        Settings.ListenPort = FreePort();
        Settings.HttpsPort = -1;
        Settings.CheckUpdates = false;
        Settings.MapDataUrl = "http://127.0.0.1:1";
        configure?.Invoke(Settings);
        Server = new DormetorServer(Settings, options);
        Server.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Settings.ListenPort}/") };
    }

    public string Folder { get; }
    public AppSettings Settings { get; }
    public DormetorServer Server { get; }
    public HttpClient Http { get; }

    public static int FreePort()
    {
        // Port 0 makes the OS assign a free port. The listener is released on return, so the port
        // is only free at that moment.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
        // Deleting the folder may fail with an IOException while files are still held open, and
        // that failure is ignored.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
