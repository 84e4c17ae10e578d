namespace DORMETOR.App.Hosting;

/// <summary>The history lines of a session: which kind of device a tab runs on, read from its user agent.</summary>
public static class HistoryLog
{
    /// <summary>"iPad", "iPhone", "Android", "Windows", "Mac", "Linux", or null when the agent names none.</summary>
    public static string? DeviceOf(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return null;
        bool Has(string s) => userAgent.Contains(s, StringComparison.OrdinalIgnoreCase);
        // iPadOS reports itself as a Mac, but a Mac has no touch: "Mobile" gives it away.
        return Has("iPad") || Has("Macintosh") && Has("Mobile") ? "iPad"
            : Has("iPhone") ? "iPhone"
            : Has("Android") ? "Android"
            : Has("Windows") ? "Windows"
            : Has("Macintosh") || Has("Mac OS") ? "Mac"
            : Has("Linux") ? "Linux"
            : null;
    }
}
