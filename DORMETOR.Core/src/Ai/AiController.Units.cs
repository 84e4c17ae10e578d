using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>The AI air traffic controller. Every station the scenario calls for is its own agent
/// (<see cref="UnitAgent"/>), named and tuned from the scenario's procedures and the aerodrome data.</summary>
public sealed partial class AiController
{
    /// <summary>Whether a station is worked by a learner rather than the AI.</summary>
    public bool IsHuman(string agentKey) =>
        Room.Ai.UnitsHuman.Contains(agentKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>The agent a key names; null when no agent runs under that key.</summary>
    public UnitAgent AgentOf(string key) => _agents.TryGetValue(key, out var a) ? a : null;

    /// <summary>The session's grading.</summary>
    public Grader Grader => _grader;
    /// <summary>Whether spoken calls are transcribed: a transcriber is there and failures have not put it off.</summary>
    public bool Ears => _s.Transcriber is { Available: true } && !EarsOff;
    /// <summary>Set when transcription keeps failing; one successful transcription clears it.</summary>
    public bool EarsOff { get; private set; }
    /// <param name="ok">Whether the transcription answered; false for a failure (network, timeout, empty result).</param>
    /// <param name="note">Why transcription failed: <c>timeout</c> puts the ears off at once, any other failure the second one running.</param>
    public void OnTranscription(bool ok, string note = null)
    {
        if (ok)
        {
            // Logged only on recovery, after the ears were off or at least one failure was
            // counted, so a run of successes stays silent.
            if (EarsOff || _earsFailures > 0) Log.Write(Room.Code, "ears", text: "transcription back");
            _earsFailures = 0;
            EarsOff = false;
            return;
        }
        // The count keeps rising while the ears are off. Only a successful transcription resets
        // it.
        _earsFailures++;
        // A timeout puts the ears off at once.
        if (note == "timeout" && !EarsOff)
        {
            EarsOff = true;
            Log.Write(Room.Code, "ears", text: "transcription timed out: ears off at once, CALL MADE shown");
            return;
        }
        // Below two failures nothing changes. Once the ears are off, further failures neither log
        // nor change state.
        if (_earsFailures < 2 || EarsOff) return;
        EarsOff = true;
        Log.Write(Room.Code, "ears", text: $"two transcriptions failed in a row: ears off, CALL MADE shown{(note == null ? "" : $" ({note})")}");
    }
    /// <summary>
    /// The aerodromes of this session: those the scenario lists, else every field with a procedures file,
    /// in alphabetical order.
    /// </summary>
    public IReadOnlyList<string> ActiveAerodromes() =>
        Room.Ai.Aerodromes.Count > 0 ? Room.Ai.Aerodromes.Select(a => a.ToUpperInvariant()).ToList()
        : _s.Procedures.All.Keys.Select(k => k.ToUpperInvariant()).OrderBy(k => k).ToList();
    /// <summary>
    /// The scenario's stations: one entry per frequency the controller answers on — the aerodrome units
    /// first, then the FIS sectors, Alps Radar and the agents already running.
    /// </summary>
    public IReadOnlyList<AiUnitInfo> Units()
    {
        var list = new List<AiUnitInfo>();
        foreach (var icao in ActiveAerodromes())
        {
            var procedures = _s.Procedures.For(icao)?.Units;
            // The procedures file lists the field's units; AD is no station.
            if (procedures is not null)
            {
                foreach (var (role, spec) in procedures)
                    if (!role.Equals("AD", StringComparison.OrdinalIgnoreCase) && spec?.Freq is { Length: > 0 })
                    {
                        var key = role.ToUpperInvariant() + "|" + icao;
                        Add(key, spec.Callsign ?? NameOf(key), spec.Freq, icao);
                    }
            }
            else // No procedures file for this field: the frequency table alone.
                foreach (var (role, freq) in _aerodromes.FrequencyTable(icao))
                    if (role is "TWR" or "APP" or "GND" or "DEL" or "APRON" or "AFIS" or "INFO" or "ATIS")
                        Add(role + "|" + icao, NameOf(role + "|" + icao), freq, icao);
        }
        var fis = _s.Procedures.Fis;
        // Without a designator the east sector is keyed LSAZ and the west LSAG. NameOf and FreqOf
        // apply the same defaults, so these keys resolve back to the same sector.
        if (fis?.East is { } fe) Add("FIS|" + (fe.Designator ?? "LSAZ"), fe.Unit, fe.Freq);
        if (fis?.West is { } fw) Add("FIS|" + (fw.Designator ?? "LSAG"), fw.Unit, fw.Freq);
        if (fis?.AlpsRadar is { } alps)
        {
            Add("ALPS|E", alps.Callsign ?? "Alps Radar", alps.East);
            Add("ALPS|W", alps.Callsign ?? "Alps Radar", alps.West);
        }
        // Running agents are appended after the configured stations. An agent's key may repeat an
        // entry above, and the list keeps both.
        foreach (var agent in _agents.Values)
            if (!agent.Blind) Add(agent.Key, agent.Name, agent.Freq, agent.Icao);
        return list;

        void Add(string key, string name, string freq, string icao = null) =>
            list.Add(new AiUnitInfo(key, name, freq, Regions.Split(key).Unit.ToUpperInvariant(), icao, IsHuman(key)));
    }
    /// <summary>
    /// One line naming the stations the controller works and the mode it runs in.
    /// </summary>
    public string StatusLine()
    {
        var units = Units();
        var airfields = ActiveAerodromes();
        var baseline = new List<string>();
        // Stations first — the fields, the FIS sectors, Alps Radar and ATIS — then the grading and the mode.
        if (airfields.Count > 1) baseline.AddRange(airfields.Select(SpokenAerodrome));
        else baseline.AddRange(units.Where(u => u.Icao is not null && u.Role != "ATIS").Select(u => u.Name));
        baseline.AddRange(units.Where(u => u.Icao is null && u.Role == "FIS").Select(u => u.Name));
        if (units.Any(u => u.Role == "ALPS")) baseline.Add("Alps Radar");
        if (units.Any(u => u.Role == "ATIS")) baseline.Add("ATIS");
        baseline.Add($"grading {Room.Ai.Level}");
        if (Room.Ai.Training) baseline.Add("training session");
        // Shown only when a transcriber exists. Without one, Ears is false but no tag appears.
        if (_s.Transcriber is { Available: true } && EarsOff) baseline.Add("ears off");
        if (_s.Speaker?.Available != true) baseline.Add("text only");
        else if (!Voice) baseline.Add(OverBudget ? "voice budget exhausted" : "voice unavailable");
        // Distinct drops repeated names, such as an agent repeating a listed station or two
        // sectors sharing a unit name.
        return "AI controller: " + string.Join(" · ", baseline.Distinct());
    }

    /// <summary>Spoken name of an aerodrome: the dataset's, else the procedures file's, else the ICAO code.</summary>
    private string SpokenAerodrome(string icao)
    {
        // Dataset record first, the procedures file's name second.
        var airport = _aerodromes.Find(icao);
        return airport is not null
            ? UnitResolver.SpokenName(airport, _aerodromes.UnitHint(icao))
            : _s.Procedures.For(icao)?.Name ?? icao;
    }
    /// <summary>The name a unit answers to: the scenario's callsign, else the field's name and role ("Emmen Tower").</summary>
    public string NameOf(string key)
    {
        var (unit, designator) = Regions.Split(key);
        if (unit == "ALPS") return _s.Procedures.Fis?.AlpsRadar?.Callsign ?? "Alps Radar";
        if (unit == "FIS")
        {
            // The national designator names the pair (LSAZ/LSAG); dataset units answer to their CTA code.
            var fis = _s.Procedures.Fis;
            if (fis?.East is { } e && (e.Designator ?? "LSAZ").Equals(designator, StringComparison.OrdinalIgnoreCase)) return e.Unit;
            if (fis?.West is { } w && (w.Designator ?? "LSAG").Equals(designator, StringComparison.OrdinalIgnoreCase)) return w.Unit;
            // A CTA the dataset knows answers with its callsign, otherwise with the flight
            // manager's unit name, both title-cased.
            return AirspaceStore.FisFromCta.TryGetValue(designator, out var dataset) ? TitleCase(dataset.Name) : TitleCase(_fm.UnitName(key));
        }
        var p = _s.Procedures.For(designator);
        if (p?.Unit(unit)?.Callsign is { Length: > 0 } callsign) return callsign;
        // An approach on the tower's frequency answers with the tower's callsign.
        if (unit == "APP" && p?.Unit("TWR")?.Callsign is { Length: > 0 } tower
            && FreqOf($"APP|{designator}") is { } freq && freq == p.Unit("TWR")?.Freq)
            return tower;
        // The dataset's approach and tower on one frequency are one position: it answers as the tower.
        if (unit == "APP" && _aerodromes.FrequencyTable(designator) is { } combined
            && combined.TryGetValue("APP", out var app) && combined.TryGetValue("TWR", out var twr)
            && app == twr && p?.Unit("TWR")?.Callsign is null)
            return SpokenAerodrome(designator) + " Tower";
        // A role not listed below is spoken as its raw code.
        return SpokenAerodrome(designator) + " " + (unit switch
        {
            "TWR" => "Tower",
            "APP" => "Approach",
            "GND" => "Ground",
            "DEL" => "Delivery",
            "APRON" => "Apron",
            "AFIS" or "INFO" => "Information",
            "AD" => "Aerodrome",
            "ATIS" => "ATIS",
            _ => unit
        });
    }
    /// <summary>The frequency a unit is tuned to in this scenario, if it has one.</summary>
    public string FreqOf(string key)
    {
        var (unit, designator) = Regions.Split(key);
        var fis = _s.Procedures.Fis;
        // Any designator other than W takes the east frequency.
        if (unit == "ALPS") return designator == "W" ? fis?.AlpsRadar?.West ?? "119.175" : fis?.AlpsRadar?.East ?? "119.225";
        if (unit == "FIS")
        {
            if (fis?.East is { } e && (e.Designator ?? "LSAZ").Equals(designator, StringComparison.OrdinalIgnoreCase)) return e.Freq;
            if (fis?.West is { } w && (w.Designator ?? "LSAG").Equals(designator, StringComparison.OrdinalIgnoreCase)) return w.Freq;
            return AirspaceStore.FisFromCta.TryGetValue(designator, out var dataset) ? dataset.Frequency : null;
        }
        // Scenario first (its frequency wins over the table), the field's own table as the fallback —
        // with the approach falling back to the tower's frequency.
        if (_s.Procedures.For(designator)?.Unit(unit)?.Freq is { Length: > 0 } freq) return freq;
        var table = _aerodromes.FrequencyTable(designator);
        if (table.TryGetValue(unit, out var own)) return own;
        // Only APP falls back to the tower and only AFIS to INFO. Every other missing role gives
        // null.
        if (unit == "APP" && table.TryGetValue("TWR", out var twrFreq)) return twrFreq;
        if (unit == "AFIS" && table.TryGetValue("INFO", out var info)) return info;
        return null;
    }
    #region Agents

    /// <summary>An approach whose frequency is an FIS frequency is flown by that FIS unit's agent; every other
    /// key stays as it is.</summary>
    private string CanonicalKey(string key)
    {
        // The frequency parses with the invariant culture, so "124.700" gives 124.7 on any locale.
        // A missing or unparseable frequency keeps the key unchanged.
        if (key.StartsWith("APP|", StringComparison.OrdinalIgnoreCase)
            && FreqOf(key) is { } f && double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)
            && UnitResolver.ResolveInformation(mhz, _s.Procedures) is { Key: var k } && k.StartsWith("FIS|", StringComparison.Ordinal))
            return k;
        return key;
    }

    /// <summary>The agent a unit flies with — one per key, context and all. </summary>
    private UnitAgent Agent(string key)
    {
        // Keyed by the canonical key, so an approach on an FIS frequency and that FIS unit share
        // one agent and one context.
        return _agents.GetOrAdd(CanonicalKey(key), k =>
        {
            var (role, designator) = Regions.Split(k);
            // Only a four-character designator of an aerodrome unit counts as the agent's field.
            // FIS and ALPS keys get none.
            var icao = designator is { Length: 4 } && role != "FIS" && role != "ALPS" ? designator : null;
            var agent = new UnitAgent(k, NameOf(k), FreqOf(k), icao);
            // Each transmission is stamped by the controller before it goes out.
            agent.Stamp = t => StampTransmission(agent, t);
            // A transmission dropped from the queue is unprepared.
            agent.Discarded = Unprepare;
            return agent;
        });
    }

    private AiContact ContactOf(string key)
    {
        var agent = Agent(key);
        // A unit without a frequency gets an empty string, never null.
        return new AiContact(agent.Key, agent.Name, agent.Freq ?? "");
    }

    /// <summary>The agent tuned to the pilot's COM1 right now, asked of the flight manager's routing.</summary>
    public UnitAgent AgentOnCom1(Flight f)
    {
        // A COM1 of zero or below means nothing is tuned, and no routing is asked.
        if (f.Com1Mhz <= 0) return null;
        var best = _fm.ResolveOnFrequency(f);
        // May create the agent if none runs under that key yet.
        return best is null ? null : Agent(UnitResolver.UnitOf(best.Key, best.Frequency));
    }

    /// <summary>The agent key a unit answers with, resolved from its key and frequency.</summary>
    private static string AgentKeyOf(string unitKey, string freq = null) =>
        UnitResolver.UnitOf(unitKey, freq);
    /// <summary>
    /// Only the first space-separated word counts, and only if it has four characters. "lszh
    /// Zurich" gives "LSZH", while "Zurich" gives null.
    /// </summary>
    private static string IcaoOf(string aerodrome) => string.IsNullOrWhiteSpace(aerodrome) ? null : aerodrome.Split(' ')[0].Length == 4 ? aerodrome.Split(' ')[0].ToUpperInvariant() : null;

    /// <summary>The destination's field and the aerodrome being departed, by phase: before a touch-and-go its
    /// field is the arrival, after it the departure.</summary>
    private static string ArrIcao(Flight f, RadioLife life) =>
        life is { TouchGoIcao: { } t, TouchGoDone: false } ? t : IcaoOf(f.Destination);
    private static string DepIcao(Flight f, RadioLife life) =>
        life is { TouchGoIcao: { } t, TouchGoDone: true } ? t : IcaoOf(f.Departure);

    /// <summary>The next touch-and-go waypoint along the route, if the plan has one and the field has a tower.</summary>
    private string NextTouchGo(Flight f)
    {
        var route = f.Route;
        // The scan starts at the next waypoint, floored at 0, so passed waypoints are skipped and
        // a negative index scans the whole route.
        for (var j = Math.Max(0, f.NextIndex); j < route.Count; j++)
            if (route[j].TouchGo && IcaoOf(route[j].Name) is { } icao && RoleAt(icao) == "TWR") return icao;
        return null;
    }

    /// <summary>Whether a call reports final.</summary>
    public static bool IsFinalReport(string t) =>
        FinalReportRx.IsMatch(t);

    public static string IntentionOf(string t) =>
        Regex.IsMatch(t, @"\btouch[\s-]+and[\s-]+go\b", RegexOptions.IgnoreCase) ? "touch and go"
        : Regex.IsMatch(t, @"\blow approach\b", RegexOptions.IgnoreCase) ? "low approach"
        : Regex.IsMatch(t, @"\b(full stop|for landing)\b", RegexOptions.IgnoreCase) ? "landing"
        : null;

    /// <summary>The field's aerodrome record.</summary>
    private Aerodrome Field(string icao) => icao is null ? null : _aerodromes.Find(icao);

    private static bool Airborne(Flight f) => f.Model is { } m ? m.Airborne : f.State is { OnGround: false, GroundSpeedKt: > 40 };

    /// <summary>The flight's replay speed, never below real time.</summary>
    private double Scale(Flight f) => Math.Max(1, f.TimeFactor <= 0 ? 1 : f.TimeFactor);

    /// <summary>A voiced pause in scenario terms → the wall-clock wait until it elapses.</summary>
    private TimeSpan Scaled(TimeSpan t, Flight f) => TimeSpan.FromTicks((long)(t.Ticks / Scale(f)));

    /// <summary>A spoken duration counts only while the timers run at human pace.</summary>
    private TimeSpan AudioOf(TimeSpan est) => HumanTimers ? est : TimeSpan.Zero;

    /// <summary>How long until the next call may come: the pause at replay speed, floored at human pace by the
    /// time the spoken call takes.</summary>
    private TimeSpan HumanWait(TimeSpan t, Flight f, TimeSpan spoken)
    {
        // Worked example: a 10 s pause at factor 4 waits 2.5 s. With human timers on, a 3 s spoken
        // call stretches it to 3 s plus HumanFloor if that is longer.
        var wait = Scaled(t, f);
        if (!HumanTimers) return wait;
        var floor = spoken + HumanFloor;
        return wait > floor ? wait : floor;
    }
    #endregion

    #region Station selection

    /// <summary>An aerodrome's controlling role — TWR, AFIS or AD — by the procedures file, the frequency table as the fallback.</summary>
    private string RoleAt(string icao)
    {
        // A null field counts as an aerodrome without a controlling unit.
        if (icao is null) return "AD";
        var units = _s.Procedures.For(icao)?.Units;
        if (units is not null)
        {
            // TWR outranks AFIS and INFO when both are listed.
            if (units.ContainsKey("TWR")) return "TWR";
            if (units.ContainsKey("AFIS") || units.ContainsKey("INFO")) return "AFIS";
        }
        var table = _aerodromes.FrequencyTable(icao);
        if (table.ContainsKey("TWR")) return "TWR";
        if (table.ContainsKey("AFIS") || table.ContainsKey("INFO")) return "AFIS";
        return "AD";
    }

    /// <summary>The field's ground unit — GND where there is one, else APRON — as its routing-and-handoff key ("GND|LSZH", "APRON|LSTT").</summary>
    private string GroundUnitAt(string icao)
    {
        if (icao is null) return null;
        var units = _s.Procedures.For(icao)?.Units;
        if (units is not null)
        {
            if (units.ContainsKey("GND")) return "GND|" + icao;
            if (units.ContainsKey("APRON")) return "APRON|" + icao;
            // With a procedures file, its units alone decide. A field whose file lists neither GND
            // nor APRON has no ground unit here, even if the frequency table has one.
            return null;
        }
        var table = _aerodromes.FrequencyTable(icao);
        if (table.ContainsKey("GND")) return "GND|" + icao;
        if (table.ContainsKey("APRON")) return "APRON|" + icao;
        return null;
    }

    /// <summary>The departure's ground unit — APRON until its part is done where the field also has GND, GND from then.</summary>
    private string DepartureGroundUnit(string icao, RadioLife life) =>
        icao is null ? null
        : (_s.Procedures.For(icao)?.Units is { } units && units.ContainsKey("APRON") && (!units.ContainsKey("GND") || !life.ApronDone)) ? $"APRON|{icao}" : GroundUnitAt(icao);

    #endregion

    #region FIS selection

    /// <summary>The FIS unit at the aircraft: the answer at its position first, else the FIS volume it is inside
    /// or ahead of, else Zurich Information on 124.700. Returns (unit key, unit name, frequency, weight).</summary>
    private (string Key, string Name, string Frequency, int HitWeight) FisAt(Flight f)
    {
        // The answer at the position takes precedence over the flight's airspace situation.
        if (f.State is { } at && FisAtPoint(at.Latitude, at.Longitude) is { } answered) return answered;
        // Volumes named RADAR are skipped only among those the aircraft is inside, not among those
        // ahead.
        var h = f.Situation.Inside.FirstOrDefault(x => x.Type == "FIS" && !x.Name.Contains("RADAR"))
             ?? f.Situation.Ahead.FirstOrDefault(x => x.Type == "FIS");
        // GENEVA volumes weigh 10; any other volume and the fallback weigh 5.
        return h is not null ? (h.UnitKey, TitleCase(h.Name), h.Frequency ?? "", h.Name.Contains("GENEVA") ? 10 : 5) : ("FIS|LSAZ", "Zurich Information", "124.700", 5);
    }

    #endregion
    #region Small helpers

    private static void Default(Dictionary<string, string> values, string key, string value)
    {
        // Fills a key only when it is missing or blank. A non-blank value is kept.
        if (!values.TryGetValue(key, out var existing) || string.IsNullOrWhiteSpace(existing)) values[key] = value;
    }

    /// <summary>
    /// "ZURICH INFORMATION" gives "Zurich Information". Single-letter words stay as written, and
    /// runs of spaces collapse to one.
    /// </summary>
    private static string TitleCase(string s) => string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Length > 1 ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant() : w));
    /// <summary>Spoken name of an airspace area: a zone → "Lugano control zone", a TMA → "Geneva TMA", anything else its label.</summary>
    private static string AirspaceName(AirspaceHit h)
    {
        var spoken = FlightManager.UnitLabel(h);
        // Everything after the first word is the name, and a one-word label is used whole.
        var parts = spoken.Split(' ', 2);
        var name = parts.Length == 2 ? TitleCase(parts[1]) : TitleCase(spoken);
        return h.Type switch
        {
            "CTR" => $"{name} control zone",
            "TMA" => $"{name} TMA",
            "FIZ" => $"{name} flight information zone",
            "CTA" => $"{name} CTA",
            _ => TitleCase(spoken),
        };
    }

    /// <summary>The type's own generic name — CTR/FIZ/CTA/TMA for a zone, "airspace" for any other type.</summary>
    private static string VolumeWord(string type) => type switch
    {
        "CTR" => "control zone",
        "TMA" => "TMA",
        "FIZ" => "flight information zone",
        "CTA" => "CTA",
        _ => "airspace",
    };

    /// <summary>A limit's text in feet: GND is zero, a flight level is corrected by the local QNH, an AGL height
    /// gets the ground elevation under the aircraft added.</summary>
    private int? AltLimitFt(string text, AircraftState st)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text == "GND") return 0;
        var fl = Regex.Match(text, @"^FL(\d+)");
        // Worked example: FL75 at QNH 1023 gives 7500 − (1013.25 − 1023) × 27 = 7763 ft, so a QNH
        // above standard raises the limit and one below lowers it.
        if (fl.Success) return (int)Math.Round(int.Parse(fl.Groups[1].Value) * 100 - (1013.25 - st.QnhHpa) * 27);
        var ft = Regex.Match(text, @"(\d+)\s*ft");
        // The ground elevation is taken as MSL minus AGL altitude. For example, 2000 ft AGL with
        // the aircraft at 3500 ft MSL and 1500 ft AGL gives 4000. A text with neither a flight
        // level nor a feet figure yields null.
        return ft.Success ? int.Parse(ft.Groups[1].Value) + (text.Contains("AGL") ? (int)Math.Round(st.AltitudeMslFt - st.AltitudeAglFt) : 0) : null;
    }

    /// <summary>The runway, wind, altimeter setting and ATIS letter scenario time resolves at an aerodrome, as the pilot hears them.</summary>
    private AiController.CardValues CardOf(string icao, string runwayHint = null)
    {
        var now = Clock();
        // A null ICAO reads the weather and runway of LSZH.
        var (runway, wx, card) = Atis.RunwayInUse(Room, icao ?? "LSZH", _s.Procedures, _aerodromes, now);
        // The card's runway wins. The hint counts only when no aerodrome is given, so the lookup
        // ran for LSZH, or when no runway in use resolved.
        var carded = card?.Runway is { Length: > 0 } r ? r.Trim().ToUpperInvariant() : icao is not null && runway is not null ? runway : runwayHint ?? runway;
        // Worked example: 50°, 8 kt, gust 15 gives "050 degrees 8 knots gusting 15".
        var wind = wx.Calm ? "calm" : $"{wx.WindDirDeg:000} degrees {wx.WindKt} knots" + (wx.GustKt is { } g ? $" gusting {g}" : "");
        // The card's letter comes first, then the AtisLetter callback. Without an aerodrome the
        // callback is not asked.
        var atis = Atis.NormalizeLetter(card?.Atis) ?? (icao is null ? null : _s.AtisLetter?.Invoke(Room, icao));
        return new AiController.CardValues(carded, wx.QnhHpa, wind, atis is null ? null : Atis.LetterWord(atis));
    }

    /// <summary>The weather set's regional QNH for the traffic the AI works.</summary>
    private int RegionalQnh(Flight f)
    {
        var weather = Room.WeatherAt(Clock());
        var at = f.State;
        // Geneva west of the FIS split, Ticino south of the Alps, Zurich otherwise.
        var region = at is null ? "Zurich" : _s.Procedures.Fis?.IsWest(at.Latitude, at.Longitude) == true ? "Geneva" : "Zurich";
        // The Ticino box is applied after the east/west split and overrides either region.
        if (at is not null && at.Latitude < 46.45 && at.Longitude > 8.3) region = "Ticino";
        // A missing region takes the set's first regional value, and 1013 when the set has none.
        return weather.RegionQnh.TryGetValue(region, out var q) ? q : weather.RegionQnh.Values.FirstOrDefault(1013);
    }

    /// <summary>The field's runway matching a true heading: its direction in the procedures file first,
    /// its own dataset runway list second.</summary>
    private string RunwayFor(string icao, double trueHeading)
    {
        // A negative heading means no plan heading; EnsureDeparture passes −1 then.
        if (icao is null || trueHeading < 0) return null;
        if (_s.Procedures.For(icao)?.Runways is { Count: > 0 } named)
            return named.OrderBy(r => Math.Abs(GeoMath.DeltaDeg(int.TryParse(new string(r.Where(char.IsDigit).ToArray()), out var n) ? n * 10 : 0, trueHeading))).First();
        if (_aerodromes.ExtraFor(icao)?.Runways is { Count: > 0 } data)
            return data.OrderBy(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, trueHeading))).First().Id;
        return null;
    }

    /// <summary>Decides the departure runway: the runway in use, else the one nearest the plan's runway heading.
    /// Once chosen it is kept, unless the runway in use changes before take-off is cleared.</summary>
    private void EnsureDeparture(Flight f, RadioLife life)
    {
        var icao = IcaoOf(f.Departure);
        if (icao is null) return;
        var plan = (f.Source as SimulatedSource)?.Plan;
        var wasDeparture = life.DepartureRunway;
        // Before take-off is cleared, a changed runway in use is taken over — when a scenario card names it
        // or taxi has not been cleared yet — and the route is planned again.
        if (wasDeparture is not null && life.State <= RadioState.HoldingPoint
            && life.Pending?.Template != "TWR.departure.ready" && f.Model?.Ground?.TakeOffGiven != true && !Airborne(f)
            && CardOf(icao).Runway is { } today && !today.Equals(wasDeparture, StringComparison.OrdinalIgnoreCase)
            && (Atis.CardFor(Room.Scenarios.Values, icao)?.Runway is { Length: > 0 } || !TaxiCleared(f, life)))
        {
            // Clearing the route lets the assignment below plan it again for the new runway.
            life.DepartureRunway = today;
            life.DepartureRoute = null;
        }
        // Filled only when empty, so a chosen runway and route persist across calls apart from the
        // takeover above.
        life.DepartureRunway ??= CardOf(icao).Runway ?? RunwayFor(icao, plan?.RunwayHeadingDeg ?? -1);
        life.DepartureRoute ??= DepartureRouteOf(f, icao, life.DepartureRunway);
        // The ground model is moved onto the chosen runway when its departure uses another.
        if (life.DepartureRunway is { } wanted && f.Model?.Ground is { AfterLanding: false, Departure: { } dep } && !dep.Runway.Equals(wanted, StringComparison.OrdinalIgnoreCase)) _s.Ground?.UseRunway(f, wanted);
    }

    #endregion
}
