using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Jednoduché přihlašování administrátora k internímu panelu — heslo v settings.json,
/// po úspěšném přihlášení cookie s HMAC tokenem (podepsaný čas vypršení, ne uložený seznam)
/// </summary>
public sealed class AdminAuth
{
    public const string CookieName = "dormetor_admin";

    /// <summary>
    /// Platnost admin cookie (časy vypršení jsou podepsané)
    /// </summary>
    public static readonly TimeSpan CookieLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Zamčení po tolika chybných pokusech o přihlášení ze stejné adresy
    /// </summary>
    public const int MaxFailures = 5;

    /// <summary>
    /// Doba zamčení po chybných pokusech
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Nejvíc admin požadavků z jedné adresy za jedno okno
    /// </summary>
    public const int RateLimit = 60;

    public static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Platnost observer tokenu
    /// </summary>
    public static readonly TimeSpan ObserverTokenLifetime = TimeSpan.FromMinutes(2);

    private readonly byte[]? _passwordHash;
    /// <summary>
    /// The signing key exists only in this instance, so every admin cookie stops verifying when the
    /// process restarts or a new AdminAuth is built.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, Attempts> _attempts = new ConcurrentDictionary<string, Attempts>();
    private readonly ConcurrentDictionary<string, Rate> _rates = new ConcurrentDictionary<string, Rate>();

    /// <summary>
    /// Krátce platné jednorázové tokeny identity observera (token => místnost a čas vypršení)
    /// </summary>
    private readonly ConcurrentDictionary<string, (string RoomId, DateTime Expires)> _observerTokens = new ConcurrentDictionary<string, (string, DateTime)>();
    private readonly ConcurrentDictionary<string, DateTime> _revoked = new ConcurrentDictionary<string, DateTime>();

    public AdminAuth(string? password)
    {
        // A null or empty password leaves the hash null. That turns Enabled off and makes
        // CheckPassword always return false.
        _passwordHash = String.IsNullOrEmpty(password) ? null : SHA256.HashData(Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// Časový zdroj (testy)
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public static AdminAuth FromSha256(byte[]? passwordHash) => new AdminAuth(passwordHash);

    private AdminAuth(byte[]? passwordHash)
    {
        _passwordHash = passwordHash;
    }

    /// <summary>
    /// Je nastavené heslo (bez něj je celý přístup vypnutý)
    /// </summary>
    public bool Enabled => _passwordHash != null;

    /// <summary>
    /// Kontroluje heslo v konstantním čase (proti časovému útoku)
    /// </summary>
    public bool CheckPassword(string? given)
    {
        if (_passwordHash == null || given == null)
        {
            return false;
        }

        // Hashing first gives both sides 32 bytes, so FixedTimeEquals compares equal lengths
        // whatever the length of the given password.
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(given));

        return CryptographicOperations.FixedTimeEquals(h, _passwordHash);
    }

    /// <summary>
    /// Vystaví token (náhodné id + expirace + HMAC; nemusí se ukládat na serveru)
    /// </summary>
    public string IssueToken()
    {
        string id = Base64Url(RandomNumberGenerator.GetBytes(16));
        // Clock must return UTC-kind values. A DateTimeOffset built from an Unspecified or Local
        // value applies the local offset and shifts the expiry.
        string exp = new DateTimeOffset(Clock.Invoke()).Add(CookieLifetime).ToUnixTimeSeconds().ToString();

        // Base64url never produces '.', so the token always splits into exactly three parts: a
        // 22-character id, the Unix-seconds expiry and a 43-character signature.
        return $"{id}.{exp}.{Sign(id + "." + exp)}";
    }

    /// <summary>
    /// Ověří token (expirace + HMAC v konstantním čase, nezrušené odhlášením — revoked id se drží až do doby expirace)
    /// </summary>
    public bool VerifyToken(string? token)
    {
        // The length cap rejects oversized input before splitting. Issued tokens are about 77
        // characters.
        if (!Enabled || String.IsNullOrEmpty(token) || token.Length > 200)
        {
            return false;
        }

        string[] parts = token.Split('.');
        if (parts.Length != 3 || !long.TryParse(parts[1], out long exp))
        {
            return false;
        }

        // The signature is checked before FromUnixTimeSeconds runs, so only server-issued expiry
        // values reach it and a forged out-of-range number cannot make it throw. FixedTimeEquals
        // returns false on unequal lengths.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[2]), Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1]))))
        {
            return false;
        }

        if (_revoked.ContainsKey(parts[0]))
        {
            return false;
        }

        return DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime > Clock.Invoke();
    }

    /// <summary>
    /// Zruší token (voláno při odhlášení)
    /// </summary>
    public void Revoke(string? token)
    {
        if (String.IsNullOrEmpty(token))
        {
            return;
        }

        string[] parts = token.Split('.');
        if (parts.Length != 3)
        {
            return;
        }

        DateTime now = Clock.Invoke();

        // co už vypršelo, nemusí se držet
        foreach (KeyValuePair<string, DateTime> item in _revoked.ToList())
        {
            if (item.Value < now)
            {
                _revoked.TryRemove(item.Key, out _);
            }
        }

        // Holding the id for a full CookieLifetime from now outlasts the token's own expiry, since
        // no token is issued for longer than that. Expired ids are pruned only here.
        _revoked[parts[0]] = now + CookieLifetime;
    }

    private string Sign(string payload)
    {
        return Base64Url(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(payload)));
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Jestli je adresa zamčená po chybných pokusech (vrací počet sekund, jinak 0)
    /// </summary>
    public int LockedOutFor(string address)
    {
        if (!_attempts.TryGetValue(address, out Attempts? a))
        {
            return 0;
        }

        TimeSpan left = a.LockedUntil - Clock.Invoke();

        // The result rounds up, so 0.2 s left reports 1 rather than 0, which would mean not
        // locked.
        return left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalSeconds) : 0;
    }

    /// <summary>
    /// Zaznamená chybný pokus (vrací kolik dalších pokusů zbývá před zamčením, nebo 0 pokud je zamčeno)
    /// </summary>
    public int RecordFailure(string address)
    {
        DateTime now = Clock.Invoke();
        Attempts a = _attempts.GetOrAdd(address, _ => new Attempts());

        lock (a)
        {
            // Failures older than the Lockout period no longer count toward the limit.
            if (now - a.LastFailure > Lockout)
            {
                a.Failures = 0;
            }

            a.Failures++;
            a.LastFailure = now;

            // Successive failures return 4, 3, 2, 1. The fifth locks the address for Lockout and
            // resets the counter, so after the lock ends the address gets another five tries. An
            // existing lock is not checked here; LockedOutFor reports it.
            if (a.Failures >= MaxFailures)
            {
                a.LockedUntil = now + Lockout;
                a.Failures = 0;
                return 0;
            }

            return MaxFailures - a.Failures;
        }
    }

    /// <summary>
    /// Po úspěšném přihlášení se chybné pokusy adresy zapomenou
    /// </summary>
    public void RecordSuccess(string address)
    {
        // Removing the entry also clears any running lock.
        _attempts.TryRemove(address, out _);
    }

    /// <summary>
    /// Omezuje četnost admin dotazů na adresu (vrací false = příliš mnoho)
    /// </summary>
    public bool AllowRequest(string address)
    {
        DateTime now = Clock.Invoke();
        Rate r = _rates.GetOrAdd(address, _ => new Rate { WindowStart = now });

        lock (r)
        {
            // This is a fixed window starting at the address's first request, not a sliding one.
            // Sixty requests at the end of one window and sixty at the start of the next all pass.
            if (now - r.WindowStart > RateWindow)
            {
                r.WindowStart = now;
                r.Count = 0;
            }

            // Rejected requests still increase the count.
            return ++r.Count <= RateLimit;
        }
    }

    /// <summary>
    /// Vystaví krátce platný jednorázový token identity observera pro danou místnost
    /// </summary>
    public string IssueObserverToken(string roomId)
    {
        DateTime now = Clock.Invoke();

        // promažou se vypršené
        foreach (KeyValuePair<string, (string RoomId, DateTime Expires)> item in _observerTokens.ToList())
        {
            if (item.Value.Expires < now)
            {
                _observerTokens.TryRemove(item.Key, out _);
            }
        }

        // 24 random bytes give a 32-character token.
        string token = Base64Url(RandomNumberGenerator.GetBytes(24));
        _observerTokens[token] = (roomId, now + ObserverTokenLifetime);

        return token;
    }

    /// <summary>
    /// Jednorázově uplatní observer token (vrací místnost nebo null, když je neplatný nebo vypršel)
    /// </summary>
    public string? RedeemObserverToken(string? token)
    {
        // TryRemove consumes the token before the expiry check, so an expired token is discarded
        // too. Among concurrent redeems of one token, only one gets the room.
        if (String.IsNullOrEmpty(token) || !_observerTokens.TryRemove(token, out (string RoomId, DateTime Expires) info))
        {
            return null;
        }

        // Expiry is inclusive here, unlike the strict comparison in VerifyToken.
        return info.Expires >= Clock.Invoke() ? info.RoomId : null;
    }

    private sealed class Attempts
    {
        public int Failures;
        public DateTime LockedUntil;
        public DateTime LastFailure;
    }

    private sealed class Rate
    {
        public DateTime WindowStart;
        public int Count;
    }
}

/// <summary>
/// Posledních 50 zásahů admina do běžící místnosti (audit; jen v paměti)
/// </summary>
public sealed class AdminLog
{
    public sealed record Entry(DateTime Utc, string Address, string Action, string Target, string Detail);

    /// <summary>
    /// Kapacita deníku
    /// </summary>
    public const int Capacity = 50;

    private readonly LinkedList<Entry> _entries = new LinkedList<Entry>();
    private readonly object _gate = new object();

    /// <summary>
    /// Časový zdroj (testy)
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Přidá záznam (nejnovější první)
    /// </summary>
    public void Add(string address, string action, string target, string detail = "")
    {
        lock (_gate)
        {
            // The newest entry goes at the head, so trimming from the tail drops the oldest once
            // Capacity is exceeded.
            _entries.AddFirst(new Entry(Clock.Invoke(), address, action, target, detail));

            while (_entries.Count > Capacity)
            {
                _entries.RemoveLast();
            }
        }
    }

    /// <summary>
    /// Záznamy (nejnovější první)
    /// </summary>
    public IReadOnlyList<Entry> Entries
    {
        get
        {
            lock (_gate)
            {
                // This returns a copy made under the lock, so callers can enumerate it while Add
                // keeps running.
                return _entries.ToList();
            }
        }
    }
}
