namespace DORMETOR.Core.Sources;

/// <summary>
/// Where to find a local SimConnect server: a named pipe or a TCP port.
/// </summary>
public sealed record SimConnectEndpoint(bool IsPipe, string Address, int Port, string Origin)
{
    /// <summary>A named-pipe endpoint; the name is stored without the \\.\pipe\ prefix.</summary>
    public static SimConnectEndpoint Pipe(string name, string origin) =>
        new(true, name.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase) ? name[9..] : name, 0, origin);

    public static SimConnectEndpoint Tcp(string host, int port, string origin) => new(false, host, port, origin);

    public string Describe() => IsPipe ? @"named pipe \\.\pipe\" + Address : $"TCP {Address}:{Port}";

    public override string ToString() => $"{Describe()} ({Origin})";
}

/// <summary>
/// Discovers the local SimConnect endpoint(s) instead of hard-coding one.
///
/// MSFS exposes SimConnect through different transports depending on the
/// platform and how the sim was launched:
///  - the default named pipe "Microsoft Flight Simulator\SimConnect";
///  - a SimConnect.cfg (next to the app or in the user profile) with
///    `Protocol=IPv4` and the matching Address/Port;
///  - the legacy registry value HKCU\Software\Microsoft\Microsoft Games\Flight
///    Simulator : SimConnect_Port_IPv4 (TCP only);
///  - the SimConnect.xml "Comm" blocks of the MSFS installations.
///
/// Every path available is listed as a candidate, so when the first guess is the
/// wrong one the caller can try the next.
/// </summary>
public static class SimConnectEndpoints
{
    /// <summary>Default named pipe used by MSFS.</summary>
    public const string DefaultPipe = @"Microsoft Flight Simulator\SimConnect";

    /// <summary>Default TCP port used by MSFS.</summary>
    public const int DefaultTcpPort = 2048;

    /// <summary>
    /// Everything that grounds the endpoint list for "this PC right now", read in
    /// one place.
    ///
    /// `ExistingPipes` is null when it could not be enumerated, which means "assume
    /// the named pipe is present" rather than "it is absent".
    /// </summary>
    public sealed class Inputs
    {
        public List<(string Content, string Origin)> Cfgs { get; } = new();
        public List<(string Content, string Origin)> Xmls { get; } = new();
        public int? RegistryPort { get; set; }
        public HashSet<string>? ExistingPipes { get; set; }
    }

    /// <summary>
    /// The SimConnect.xml locations that matter: MSFS 2024 and MSFS 2020, each in
    /// its Store build (`AppData\Local\Packages\...\LocalCache`) and its Steam build
    /// (`%APPDATA%\Microsoft Flight Simulator*`).
    /// </summary>
    public static IEnumerable<(string Path, string Origin)> SimConnectXmlPaths()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        yield return (Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "SimConnect.xml"),
            "MSFS 2024 (Store)");
        yield return (Path.Combine(roaming, "Microsoft Flight Simulator 2024", "SimConnect.xml"), "MSFS 2024 (Steam)");
        yield return (Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "SimConnect.xml"),
            "MSFS 2020 (Store)");
        yield return (Path.Combine(roaming, "Microsoft Flight Simulator", "SimConnect.xml"), "MSFS 2020 (Steam)");
    }

    /// <summary>
    /// The SimConnect.cfg search order: first the one placed next to the
    /// application, then `%USERPROFILE%\SimConnect.cfg`.
    /// </summary>
    public static IEnumerable<string> SimConnectCfgPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "SimConnect.cfg");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SimConnect.cfg");
    }

    /// <summary>Reads everything that grounds the candidate list for this PC.</summary>
    public static Inputs ReadMachine()
    {
        var inputs = new Inputs();
        foreach (var path in SimConnectCfgPaths())
        {
            try
            {
                // The file path serves as the origin, so the source of a cfg endpoint can be
                // reported.
                if (File.Exists(path)) inputs.Cfgs.Add((File.ReadAllText(path), path));
            }
            catch
            {
                // unreadable file: treated as absent
            }
        }
        foreach (var (path, origin) in SimConnectXmlPaths())
        {
            try
            {
                if (File.Exists(path)) inputs.Xmls.Add((File.ReadAllText(path), $"SimConnect.xml of {origin}"));
            }
            catch
            {
                // unreadable file: treated as absent
            }
        }
        inputs.RegistryPort = RegistryTcpPort();
        inputs.ExistingPipes = ExistingPipes();
        return inputs;
    }

    public static List<SimConnectEndpoint> Discover(Inputs inputs)
    {
        var list = new List<SimConnectEndpoint>();

        // Explicit SimConnect.cfg endpoints lead the list, ahead of every pipe and registry guess.
        foreach (var (cfg, origin) in inputs.Cfgs)
        {
            var fromCfg = ParseSimConnectCfg(cfg, origin);
            if (fromCfg != null)
                Add(fromCfg, list);
        }

        // Parsed once and then split. The pipe entries join the pipe candidates, and the IPv4
        // entries go after the registry port.
        var xmlPipes = inputs.Xmls.SelectMany(x => ParseSimConnectXml(x.Item1, x.Item2)).ToList();

        // Named pipes first.
        var pipeCandidates = new List<SimConnectEndpoint>();
        pipeCandidates.AddRange(xmlPipes.Where(e => e.IsPipe));
        pipeCandidates.Add(SimConnectEndpoint.Pipe(DefaultPipe, "default pipe"));
        if (inputs.ExistingPipes != null)
        {
            // OrderByDescending on a bool puts names containing "Flight Simulator" first.
            // Otherwise the order follows the HashSet, which is not defined.
            foreach (var name in inputs.ExistingPipes
                         .Where(n => n.Contains("SimConnect", StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(n => n.Contains("Flight Simulator", StringComparison.OrdinalIgnoreCase)))
                pipeCandidates.Add(SimConnectEndpoint.Pipe(name, "pipe found on this PC"));
        }
        // When the open pipes are known, only candidates that are open right now survive, so the
        // configured and default pipes are dropped if absent. A null set keeps every candidate,
        // because absence cannot be told apart from a failed listing.
        foreach (var e in pipeCandidates)
            if (inputs.ExistingPipes == null || inputs.ExistingPipes.Contains(e.Address))
                Add(e, list);

        if (inputs.RegistryPort is int port && port > 0)
            Add(SimConnectEndpoint.Tcp("127.0.0.1", port, "registry SimConnect_Port_IPv4"), list);

        foreach (var e in xmlPipes.Where(e => !e.IsPipe))
            Add(e, list);

        Add(SimConnectEndpoint.Tcp("127.0.0.1", DefaultTcpPort, "default port"), list);
        return list;
    }

    /// <summary>Extracts the IPv4 endpoint from the SimConnect.cfg, or null.</summary>
    public static SimConnectEndpoint? ParseSimConnectCfg(string ini, string origin)
    {
        bool inSection = false;
        string? protocol = null, address = null, port = null;
        foreach (var raw in ini.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[')
            {
                // Only the first section whose header starts with "[SimConnect" is read, and any
                // later section stops the scan.
                if (inSection) break;
                inSection = line.StartsWith("[SimConnect", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection) continue;
            var idx = line.IndexOf('=');
            if (idx <= 0) continue;
            var key = line[..idx].Trim();
            var val = line[(idx + 1)..].Trim();
            if (key.Equals("Protocol", StringComparison.OrdinalIgnoreCase)) protocol = val;
            else if (key.Equals("Address", StringComparison.OrdinalIgnoreCase)) address = val;
            else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase)) port = val;
        }
        // A cfg that names another protocol, or none at all, yields no candidate.
        if (protocol == null || !protocol.Equals("IPv4", StringComparison.OrdinalIgnoreCase)) return null;
        // int.TryParse fails on a missing Port, so a missing, non-numeric, zero or negative port
        // all reject the cfg.
        if (string.IsNullOrWhiteSpace(address) || !int.TryParse(port, out var p) || p <= 0) return null;
        return SimConnectEndpoint.Tcp(address, p, origin);
    }

    /// <summary>Parses an "IP:port" string into an endpoint.</summary>
    public static SimConnectEndpoint FromAddress(string address)
    {
        var idx = address.LastIndexOf(':');
        var host = idx > 0 ? address[..idx] : address;
        var port = idx > 0 && int.TryParse(address[(idx + 1)..], out var p) ? p : DefaultTcpPort;
        return SimConnectEndpoint.Tcp(host.Trim(), port, "settings msfsAddress");
    }

    /// <summary>TCP port MSFS published: HKCU\Software\Microsoft\Microsoft Games\Flight Simulator.</summary>
    private static int? RegistryTcpPort()
    {
        try
        {
            // The registry exists only on Windows. Elsewhere there is no port, and failures also
            // yield none.
            if (!OperatingSystem.IsWindows()) return null;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Microsoft Games\Flight Simulator");
            var raw = key?.GetValue("SimConnect_Port_IPv4")?.ToString();
            return int.TryParse(raw, out var port) && port > 0 ? port : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Named pipes that are open right now; null when they cannot be listed.</summary>
    private static HashSet<string>? ExistingPipes()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The prefix is stripped so these names compare directly with the Address of Pipe
            // endpoints.
            foreach (var path in Directory.GetFiles(@"\\.\pipe\"))
                names.Add(path.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase) ? path[9..] : path);
            return names;
        }
        catch
        {
            return null;
        }
    }

    private static void Add(SimConnectEndpoint e, List<SimConnectEndpoint> list)
    {
        // Duplicates match on transport, case-insensitive address and port. The first occurrence
        // wins, so the earlier origin is the one reported.
        if (!list.Any(x => x.IsPipe == e.IsPipe && string.Equals(x.Address, e.Address, StringComparison.OrdinalIgnoreCase) && x.Port == e.Port))
            list.Add(e);
    }

    /// <summary>Extracts the SimConnect.Comm Pipe/IPv4 entries from the SimConnect.xml file's text.</summary>
    public static List<SimConnectEndpoint> ParseSimConnectXml(string xml, string origin)
    {
        var list = new List<SimConnectEndpoint>();
        System.Xml.Linq.XDocument doc;
        // Malformed XML yields no candidates rather than an exception.
        try { doc = System.Xml.Linq.XDocument.Parse(xml); } catch { return list; }

        foreach (var comm in doc.Descendants().Where(e => e.Name.LocalName.Equals("SimConnect.Comm", StringComparison.OrdinalIgnoreCase)))
        {
            // A block marked Disabled=True is skipped. Any other value, or none, keeps it.
            if (string.Equals(Child(comm, "Disabled"), "True", StringComparison.OrdinalIgnoreCase)) continue;
            var protocol = Child(comm, "Protocol") ?? "";
            var address = Child(comm, "Address") ?? "";
            if (protocol.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
            {
                if (address.Length > 0) list.Add(SimConnectEndpoint.Pipe(address, origin));
            }
            else if (protocol.Equals("IPv4", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(Child(comm, "Port"), out int p) && p > 0)
            {
                var host = address.Length == 0 || address == "0.0.0.0" ? "127.0.0.1" : address;
                list.Add(SimConnectEndpoint.Tcp(host, p, origin));
            }
        }
        return list;
    }

    /// <summary>
    /// Matching ignores namespaces and case and takes the first such child. The result is null when
    /// the child is absent, otherwise trimmed.
    /// </summary>
    private static string? Child(System.Xml.Linq.XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
}
