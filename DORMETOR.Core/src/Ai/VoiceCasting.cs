using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>Per‑unit VOX voice casting with regional accent bias.</summary>
public static class VoiceCasting
{
    public const string Male = "male";
    public const string Female = "female";
    public const string StyleAtis = "atis";

    public static readonly string[] Styles = ["crisp", "relaxed", "brisk", "warm"];

    /// <summary>Set from the active catalogue.</summary>
    public static bool CommercialDefault { get; set; }

    /// <summary>
    /// Ids repeat across regions, so one voice can serve several accents. Entries default to
    /// commercial-cleared and not standby, so the standby entries still count as commercial-cleared
    /// and appear in the commercial tier. Every tier needs neutral voices of both sexes, because
    /// Cast falls back to them and an empty pool leaves nothing to pick.
    /// </summary>
    public static readonly VoiceOption[] Pool =
    [
        new("en_GB-alan-medium",               "swiss-german", "male", false),
        new("en_GB-northern_english_male-medium","swiss-german","male"),
        new("en_GB-alba-medium",               "swiss-german", "female"),
        new("en_GB-jenny_dioco-medium",         "swiss-german", "female"),
        new("en_US-joe-medium",                "romand",       "male"),
        new("en_US-hfc_male-medium",            "romand",       "male", false),
        new("en_US-amy-medium",                 "romand",       "female", false),
        new("en_US-kristin-medium",              "romand",       "female"),
        new("en_US-john-medium",                "ticinese",     "male"),
        new("en_US-bryce-medium",               "ticinese",     "male"),
        new("en_US-hfc_female-medium",           "ticinese",     "female", false),
        new("en_US-amy-medium",                  "ticinese",     "female", false),
        new("en_US-hfc_male-medium",             "neutral",      "male", false),
        new("en_US-joe-medium",                 "neutral",      "male"),
        new("en_US-lessac-medium",               "neutral",      "female", false),
        new("en_US-amy-medium",                  "neutral",      "female", false),
        // Standby voices (left out of the non-commercial casting list).
        new("en_GB-vctk_p232-medium",            "swiss-german", "male", Standby: true),
        new("en_US-norman-medium",               "romand",       "male", Standby: true),
        new("en_US-norman-medium",               "neutral",      "male", Standby: true),
        new("en_US-ljspeech-medium",             "romand",       "female", Standby: true),
        new("en_US-ljspeech-medium",             "ticinese",     "female", Standby: true),
        new("en_US-kristin-medium",              "ticinese",     "female", Standby: true),
        new("en_GB-cori-medium",                 "neutral",      "female", Standby: true),
        new("en_US-ljspeech-medium",             "neutral",      "female", Standby: true),
    ];

    /// <summary>Active pool for the tier: commercial-cleared voices, or every non-standby voice.</summary>
    public static IEnumerable<VoiceOption> Allowed(bool commercial) =>
        commercial ? Pool.Where(v => v.Commercial) : Pool.Where(v => !v.Standby);

    /// <summary>
    /// Deepgram Aura casting pool — parallel to <see cref="Pool"/>, used by the
    /// <see cref="VoiceEngines.Aura"/> engine. A model name is looked up by the same
    /// region/sex match as the Piper voice it mirrors, so casting a unit under aura automatically
    /// lands on an in-character Aura counterpart with no separate per-unit choice and no switch
    /// over every caller of <see cref="VoiceCasting.Cast"/>.
    /// </summary>
    public static readonly AuraOption[] AuraPool =
    [
        new("aura-2-draco-en",     "swiss-german", "male"),
        new("aura-2-orion-en",     "swiss-german", "male"),
        new("aura-2-pandora-en",   "swiss-german", "female"),
        new("aura-2-athena-en",    "swiss-german", "female"),
        new("aura-2-arcas-en",     "romand",       "male"),
        new("aura-2-apollo-en",    "romand",       "male"),
        new("aura-2-thalia-en",    "romand",       "female"),
        new("aura-2-helena-en",    "romand",       "female"),
        new("aura-2-aries-en",     "ticinese",     "male"),
        new("aura-2-orpheus-en",   "ticinese",     "male"),
        new("aura-2-andromeda-en", "ticinese",     "female"),
        new("aura-2-electra-en",   "ticinese",     "female"),
        new("aura-2-zeus-en",      "neutral",      "male"),
        new("aura-2-neptune-en",   "neutral",      "male"),
        new("aura-2-hera-en",      "neutral",      "female"),
        new("aura-2-harmonia-en",  "neutral",      "female"),
    ];

    public sealed record VoiceOption(
        string Id,
        string Region,
        string Sex,
        bool Commercial = true,
        bool Standby = false);

    public sealed record AuraOption(string Model, string Region, string Sex);

    /// <summary>The Aura model casted alongside a chosen Piper voice (same region + sex).</summary>
    public static string AuraFor(VoicePersona p)
    {
        // Candidates widen from region and sex, to sex alone, to the whole pool, so cand is never
        // empty while AuraPool has entries.
        var cand = AuraPool.Where(a => a.Region == p.Region && a.Sex == p.Sex).ToArray();
        if (cand.Length == 0) cand = AuraPool.Where(a => a.Sex == p.Sex).ToArray();
        if (cand.Length == 0) cand = AuraPool;
        // The Piper voice's position among the tier's distinct matching ids picks the model, so
        // distinct voices in one region and sex get distinct models where the pool allows. The
        // tier used is CommercialDefault. Example: swiss-german male, non-commercial, is [alan,
        // northern_english_male], so northern_english_male is index 1 and gets orion. In the
        // commercial tier it is index 0 and gets draco.
        var ix = Allowed(CommercialDefault).Where(v => v.Region == p.Region && v.Sex == p.Sex)
            .Select(v => v.Id).Distinct().ToList().IndexOf(p.VoiceId);
        if (ix >= 0) return cand[ix % cand.Length].Model;
        // This is reached when the id is not in that list, for example a voice Cast took from
        // another region or sex. FNV-1a is used instead of string.GetHashCode, which .NET
        // randomises per process, so the fallback model stays the same across runs. It relies on
        // the uint multiply wrapping unchecked.
        uint h = 2166136261; foreach (var ch in p.VoiceId) h = (h ^ ch) * 16777619; // FNV-1a
        return cand[h % (uint)cand.Length].Model;
    }

    /// <summary>
    /// Cast treats a key as ATIS only when its kind equals this prefix, so AtisKey and that check
    /// must stay in step.
    /// </summary>
    const string AtisPrefix = "ATIS";
    static readonly string[] TowerSide = ["TWR", "GND", "DEL", "APRON"];

    /// <summary>ATIS broadcasts share one ground‑station voice per airport.</summary>
    public static string AtisKey(string icao) => AtisPrefix + "|" + icao.ToUpperInvariant();

    /// <summary>LSZH / LSGG: TWR cannot share a voice with GND — they read as the same operator twice.</summary>
    public static bool IsLarge(string icao)
    {
        var u = icao.ToUpperInvariant();
        return u is "LSZH" or "LSGG";
    }

    /// <summary>Get or create a voice for the unit. Stable once cast.</summary>
    public static VoicePersona Cast(Room room, string unitKey, Random? rng = null, bool? commercial = null)
    {
        rng ??= Random.Shared;
        var casting = room.Ai.Casting;
        var isCommercial = commercial ?? CommercialDefault;
        // Every reader and writer of room.Ai.Casting must lock on this same dictionary.
        lock (casting)
        {
            if (casting.TryGetValue(unitKey, out var have))
            {
                // A cast voice is kept unless the commercial tier is active and the voice is not
                // cleared for it, in which case the unit is recast. The non-commercial tier keeps
                // any voice, standby included.
                if (!isCommercial || Pool.Any(v => v.Id == have.VoiceId && v.Commercial))
                    return have; // already cast — stable
                // Removing it first also drops the old voice from the taken set below.
                casting.Remove(unitKey);
            }
            var (kind, unit) = Regions.Split(unitKey);

            // Bias toward the matching region; fall back to neutral if empty.
            var region = room.Ai.Voice == "neutral" ? "neutral" : Regions.OfUnit(unitKey);

            // ATIS → steadier rate and the broadcast style.
            bool isAtis = kind == AtisPrefix;

            // Smaller fields: tower-side units may share a console operator ~50% of the time.
            if (!isAtis && TowerSide.Contains(kind) && unit.Length == 4 && !IsLarge(unit)
                && rng.NextDouble() < 0.5)
            {
                var shared = casting
                    .Where(kv =>
                    {
                        var (k, u) = Regions.Split(kv.Key);
                        return u == unit && TowerSide.Contains(k) && kv.Key != unitKey
                            && (!isCommercial || Pool.Any(v => v.Id == kv.Value.VoiceId && v.Commercial));
                    })
                    .Select(kv => kv.Value)
                    .FirstOrDefault();
                if (shared is not null)
                {
                    // The same persona instance is stored under both keys.
                    casting[unitKey] = shared;
                    return shared;
                }
            }

            // Allow only the active catalogue.
            var shown = Allowed(isCommercial).ToArray();
            // The fallback order is region, then neutral. Within that it tries the wanted sex,
            // then that sex from any region, then any sex.
            var regionPool = shown.Where(v => v.Region == region).ToArray();
            if (regionPool.Length == 0)
                regionPool = shown.Where(v => v.Region == "neutral").ToArray();
            var wantSex = rng.NextDouble() < 0.5 ? Male : Female;
            var sexPool = regionPool.Where(v => v.Sex == wantSex).ToArray();
            if (sexPool.Length == 0) sexPool = shown.Where(v => v.Sex == wantSex).ToArray();
            if (sexPool.Length == 0) sexPool = regionPool;

            // Unit diversity: prefer a voice not yet held at this unit.
            var taken = casting.Where(kv => Regions.Split(kv.Key).Item2 == unit)
                               .Select(kv => kv.Value.VoiceId).ToHashSet();
            var unclaimed = sexPool.Where(v => !taken.Contains(v.Id)).ToArray();
            if (unclaimed.Length > 0) sexPool = unclaimed;

            var pick = sexPool[rng.Next(sexPool.Length)];
            // After rounding to 3 places, lengthScale and the non-ATIS rate span 0.900 to 1.100,
            // and the ATIS rate spans 0.950 to 1.000.
            var lengthScale = Math.Round(0.9 + rng.NextDouble() * 0.2, 3);
            var rate = isAtis
                ? Math.Round(0.95 + rng.NextDouble() * 0.05, 3)
                : Math.Round(0.9 + rng.NextDouble() * 0.2, 3);
            var style = isAtis ? StyleAtis : Styles[rng.Next(Styles.Length)];

            var p = new VoicePersona(pick.Id, lengthScale, rate, style, region, pick.Sex);
            casting[unitKey] = p;
            return p;
        }
    }

    /// <summary>Cast the airport's ATIS broadcast voice.</summary>
    public static VoicePersona CastAtis(Room room, string icao, Random? rng = null, bool? commercial = null)
        => Cast(room, AtisKey(icao), rng, commercial);
}
