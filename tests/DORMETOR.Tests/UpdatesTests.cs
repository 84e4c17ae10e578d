/*
 * These tests parse update manifests and compare versions, then reuse and reissue local TLS
 * certificates. Manifests are XML with a dormetor root element. A parsed manifest either reports a
 * newer version or yields null. LoadOrCreate is called repeatedly on one folder with a fixed
 * clock, to show when the CA or the server certificate is created again.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using DORMETOR.Core.Security;
using DORMETOR.Core.Updates;

namespace DORMETOR.Tests;

public class UpdatesTests
{
    [Fact]
    public void ParseManifest_ReadsTheDocument_AndRefusesOthers()
    {
        var info = UpdateChecker.ParseManifest("""
            <dormetor><version>1.4.2-beta.1</version><url>http://127.0.0.1:1/DORMETOR-1.4.2.zip</url>
            <size>1024</size><sha256>ABCD</sha256><minVersion>1.2</minVersion><published>2026-11-30</published></dormetor>
            """)!;
        // The "-beta.1" suffix is dropped and the missing fourth component becomes 0, giving
        // 1.4.2.0.
        Assert.Equal(new Version(1, 4, 2, 0), info.Version);
        // The checksum is stored lower case.
        Assert.Equal("abcd", info.Sha256);
        // A minVersion of 1.2 means 1.1.9 cannot update in place.
        Assert.False(info.InPlaceFrom(new Version(1, 1, 9)));
        Assert.Null(UpdateChecker.ParseManifest("<html><version>9.9</version><url>http://x/</url></html>"));
        // A manifest is refused for a root other than dormetor, or for a negative size.
        Assert.Null(UpdateChecker.ParseManifest("<dormetor><version>2.0</version><url>http://x/a.zip</url><size>-1</size></dormetor>"));
    }

    [Fact]
    public void NewerThan_OffersOnlyAStrictlyNewerVersion()
    {
        var info = UpdateChecker.ParseManifest("<dormetor><version>1.4.2</version><url>http://127.0.0.1:1/a.zip</url></dormetor>");
        Assert.Same(info, UpdateChecker.NewerThan(info, new Version(1, 4, 1, 0)));
        // An equal version is not offered, and the same instance is returned when the manifest
        // version is newer.
        Assert.Null(UpdateChecker.NewerThan(info, new Version(1, 4, 2, 0)));
    }

    [Fact]
    public void LocalCertificates_AreReused_AndReissuedWhenNamesChangeOrExpiryNears()
    {
        var folder = Directory.CreateTempSubdirectory("dormetor-").FullName;
        var now = DateTimeOffset.UtcNow;
        var first = LocalCertificates.LoadOrCreate(folder, ["host"], [IPAddress.Loopback], now: now);
        Assert.True(first.CaCreated && first.ServerCreated);

        // Host names are compared without regard to case, so "HOST" reuses both certificates.
        var again = LocalCertificates.LoadOrCreate(folder, ["HOST"], [IPAddress.Loopback], now: now);
        Assert.False(again.CaCreated || again.ServerCreated);
        Assert.Equal(first.ServerCertificate.Thumbprint, again.ServerCertificate.Thumbprint);

        // Adding a name reissues only the server certificate, and the CA is kept.
        var renamed = LocalCertificates.LoadOrCreate(folder, ["host", "ipad.local"], [IPAddress.Loopback], now: now);
        Assert.True(renamed.ServerCreated && !renamed.CaCreated);
        Assert.Contains("ipad.local", renamed.SubjectNames);

        var late = LocalCertificates.LoadOrCreate(folder, ["host", "ipad.local"], [IPAddress.Loopback],
            now: renamed.ServerCertificate.NotAfter.AddDays(-10));
        Assert.True(late.ServerCreated);
        Assert.True(LocalCertificates.IsIssuedBy(late.ServerCertificate, late.CaCertificate));
    }
}
