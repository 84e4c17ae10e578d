// Stand-in for the DORMETOR update web site: the manifest.xml that UpdateChecker reads (root <dormetor>: version,
// url, size, sha256, published, minVersion, notes) and the update zip it names, built here at start in the shape
// Updater.ValidateZip accepts (DORMETOR.exe, wwwroot/, data/), taken from an install folder when one is given.
// Start: dotnet run --project stubs -- updates [--port 8704] [--version 99.0.0] [--min-version 1.0] [--from <folder>]
// DORMETOR: settings.json "updateUrl": "http://127.0.0.1:8704/manifest.xml"
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class UpdateServerStub
{
    public const int DefaultPort = 8704;

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()), Opt("--version") ?? "99.0.0",
            Opt("--from"), Opt("--min-version"));
        Console.WriteLine($"update stand-in: {app.Urls.First()}/manifest.xml");
        await app.WaitForShutdownAsync(ct);
    }

    /// <summary>Builds the zip of <paramref name="version"/> and serves it with its manifest on 127.0.0.1:<paramref name="port"/>.</summary>
    public static async Task<WebApplication> StartAsync(int port, string version = "99.0.0", string? from = null, string? minVersion = null)
    {
        var zip = BuildZip(version, from);
        var sha = Convert.ToHexStringLower(SHA256.HashData(zip));
        var file = $"DORMETOR-{version}.zip";
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        // The zip's address is the one the manifest was asked at, so it works under any host name.
        app.MapGet("/manifest.xml", (HttpRequest r) => Results.Content(new XElement("dormetor",
            new XElement("version", version),
            new XElement("url", $"{r.Scheme}://{r.Host}/{file}"),
            new XElement("size", zip.Length),
            new XElement("sha256", sha),
            new XElement("published", DateTime.UtcNow.ToString("yyyy-MM-dd")),
            minVersion is null ? null : new XElement("minVersion", minVersion),
            new XElement("notes", $"DORMETOR {version}, built by the update stand-in")).ToString(), "application/xml"));
        app.MapMethods("/" + file, ["GET", "HEAD"], () => Results.File(zip, "application/zip", file));
        await app.StartAsync();
        return app;
    }

    /// <summary>DORMETOR.exe, wwwroot/ and data/ of <paramref name="from"/>; what is missing there is written small.</summary>
    public static byte[] BuildZip(string version, string? from)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes, int mode = 0b110_100_100)
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = (0x8000 | mode) << 16;  // a regular file and its Unix mode
                using var s = entry.Open();
                s.Write(bytes);
            }
            // Without a real exe, a script that notes the arguments it was restarted with beside itself.
            var exe = from is null ? null : Path.Combine(from, "DORMETOR.exe");
            Add("DORMETOR.exe", exe is not null && File.Exists(exe) ? File.ReadAllBytes(exe)
                : Encoding.UTF8.GetBytes($"#!/bin/sh\n# DORMETOR {version} (update stand-in)\necho \"$@\" > \"$(dirname \"$0\")/restarted-with.txt\"\n"), 0b111_101_101);
            foreach (var folder in new[] { "wwwroot", "data" })
            {
                var dir = from is null ? null : Path.Combine(from, folder);
                if (dir is not null && Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                        Add(folder + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllBytes(f));
                else if (folder == "wwwroot")
                    Add("wwwroot/version.html", Encoding.UTF8.GetBytes($"<!doctype html><title>DORMETOR {version}</title><p>DORMETOR {version}</p>\n"));
                else
                    Add("data/version.txt", Encoding.UTF8.GetBytes(version + "\n"));
            }
        }
        return buffer.ToArray();
    }
}
