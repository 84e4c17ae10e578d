using System;
using System.Linq;
using System.Net;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Where to connect to Condor 2's NMEA output: a COM port or a TCP socket.
/// </summary>
/// <param name="Com">COM port name (e.g. "COM3"), or <c>null</c> for TCP.</param>
/// <param name="Address">TCP endpoint address, or <c>IPAddress.Loopback</c> when a COM port is used.</param>
/// <param name="Port">TCP port (default 4353), or 0 when a COM port is used.</param>
public sealed record CondorLink(string Com, IPAddress Address, int Port)
{
    /// <summary>Default NMEA-over-TCP port for Condor.</summary>
    public const int DefaultTcpPort = 4353;

    public bool IsCom => Com != null;

    /// <summary>
    /// The loopback address is left out of the text.
    /// </summary>
    public string Describe()
        => IsCom ? Com
            : Address.Equals(IPAddress.Loopback) ? $"TCP port {Port}" : $"TCP {Address}:{Port}";

    /// <summary>Interpret the stored source setting.</summary>
    /// <param name="setting">
    /// A COM port name (<c>COM3</c>), <c>tcp</c>, <c>tcp:port</c>, or
    /// <c>tcp:address:port</c> (<c>*</c> for any address).
    /// </param>
    public static CondorLink Parse(string setting)
    {
        // A null or empty setting falls through to TCP on loopback at the default port.
        string s = (setting ?? "").Trim();

        // "COM3" is a port name, not an address
        if (s.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && s.Length > 3 && s[3..].All(char.IsDigit))
        {
            return new(s.ToUpperInvariant(), IPAddress.Loopback, 0);
        }

        IPAddress address = IPAddress.Loopback;
        int port = DefaultTcpPort;

        // Settings that match neither form, and any tcp form with the wrong number of parts, such
        // as an IPv6 address with its extra colons, keep the defaults.
        if (s.StartsWith("tcp", StringComparison.OrdinalIgnoreCase))
        {
            // tcp  tcp:4353  tcp:*:4353  tcp:address:4353
            var p = s.Split(':', StringSplitOptions.TrimEntries);
            // An invalid port keeps the default. In the three-part form it also discards the
            // address.
            if (p.Length == 2 && ValidPort(p[1]) is { } p2)
            {
                port = p2;
            }
            else if (p.Length == 3 && ValidPort(p[2]) is { } p3)
            {
                port = p3;
                if (p[1] is "*" or "0.0.0.0")
                {
                    address = IPAddress.Any;
                }
                else if (IPAddress.TryParse(p[1], out var a))
                {
                    address = a;
                }
            }
        }
        return new(null, address, port);
    }

    /// <summary>
    /// Ports from 1 to 65535 are accepted. Anything else gives null.
    /// </summary>
    static int? ValidPort(string s)
        => int.TryParse(s, out int p) && p is > 0 and < 65536 ? p : null;
}
