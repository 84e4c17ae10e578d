using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Serialization;
using DORMETOR.App;
using DORMETOR.App.Hosting;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Updates;

namespace DORMETOR.Server;

/// <summary>
/// The start on Linux: what 001's Main does with --headless (no tray), plus the web-edition settings that
/// settings.json never holds ([JsonIgnore] in AppSettings), read from DORMETOR_&lt;NAME&gt; environment variables.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // A fresh account has no ~/.local/share: made first, so the default data folder is not relative.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var options = StartOptions.Parse(args);
        options.Headless = true;
        if (options.ShowHelp)
        {
            Console.WriteLine(StartOptions.HelpText);
            return 0;
        }
        if (options.WaitPid is { } oldPid)
        {
            try
            {
                using var old = Process.GetProcessById(oldPid);
                old.WaitForExit(30_000);
            }
            catch { }
        }
        Updater.DeleteOldExe(AppContext.BaseDirectory);

        AppSettings settings;
        try
        {
            settings = AppSettings.LoadOrCreate(options.SettingsPath);
            FromEnvironment(settings);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        if (options.Port is { } port) settings.ListenPort = port;
        if (options.Source is { } source) settings.Source = source;

        using var server = new DormetorServer(settings, options);
        try
        {
            server.Start();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"DORMETOR could not start on port {settings.ListenPort}: {ex.Message}");
            return 3;
        }
        server.WaitForShutdown();
        return 0;
    }

    /// <summary>The settings settings.json ignores: DORMETOR_&lt;NAME&gt; in upper case (DORMETOR_EDITION,
    /// DORMETOR_ANTHROPICKEY, DORMETOR_LIVEKITAPIURL, …).</summary>
    static void FromEnvironment(AppSettings settings)
    {
        foreach (var p in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.CanWrite || p.GetCustomAttribute<JsonIgnoreAttribute>() is null
                || Environment.GetEnvironmentVariable("DORMETOR_" + p.Name.ToUpperInvariant()) is not { } text) continue;
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (type != typeof(string) && !type.IsPrimitive) continue;
            try { p.SetValue(settings, Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture)); }
            catch (FormatException) { throw new InvalidOperationException($"DORMETOR_{p.Name.ToUpperInvariant()}={text} is not a {type.Name}"); }
        }
    }
}
