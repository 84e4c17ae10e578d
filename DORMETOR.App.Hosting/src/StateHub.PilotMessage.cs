namespace DORMETOR.App.Hosting;

/// <summary>
/// Liaison temps réel serveur → pilotes, sur WebSocket.
/// Chaque message diffusé porte l'état de l'appareil, de la session, du vol,
/// de la source et de la simulation, avec le nombre de clients connectés.
/// </summary>
public sealed partial class StateHub
{
    /// <summary>
    /// One message of the real-time feed, built for a single edition ("desktop" unless given). The
    /// parameters from Type to ServerTime have no default, so every call site must supply them. The
    /// later ones are optional and default to off or null, so a message can leave out the exam,
    /// room, voice, AI and flight-end parts. Add new optional members after RoomPausedSince.
    /// Inserting one earlier would shift any positional arguments after it onto the wrong members,
    /// and calls whose types still match would compile without warning. RoomPausedSince only has
    /// meaning when RoomPaused is true.
    /// </summary>
    public sealed record PilotMessage(
        string Type,
        SessionView? Session,
        FlightView? Flight,
        DORMETOR.Core.Model.AircraftState? State,
        SourceInfo? Source,
        SimulationInfo? Simulation,
        IReadOnlyList<NearbyAerodrome>? Nearby,
        IReadOnlyList<NearbyPoint>? Points,
        DORMETOR.Core.Airspaces.AirspaceSituation? Airspace,
        IReadOnlyList<TrafficView>? Traffic,
        IReadOnlyList<DORMETOR.Core.Flights.ScenarioCard>? Scenarios,
        int Clients,
        string ServerTime,
        // Domaine course contre la montre : exercice en cours, facteur de temps
        // appliqué par le serveur et identifiant de l'exercice.
        bool Exam = false,
        double? TimeFactor = null,
        string? ExamId = null,
        // Exercice en pause : le flux garde l'état figé.
        bool ExamPaused = false,
        // Session partagée de la salle associée — null en usage personnel ("desktop").
        RoomView? Room = null,
        // Interface pour laquelle ce message est constitué.
        string Edition = "desktop",
        // Voix synthétique serveur.
        VoiceBlock? Voice = null,
        // Poste IA exposé au client.
        AiOptions? Ai = null,
        // Fin du vol, pour le récapitulatif.
        EndedView? Ended = null,
        // Pause de la salle ; RoomPausedSince (ISO-8601) marque l'origine du figé.
        bool RoomPaused = false,
        string? RoomPausedSince = null);

    /// <summary>Pourquoi le vol est terminé. Le champ Debrief signale qu'un
    /// debrief est disponible pour ce vol.</summary>
    public sealed record EndedView(
        string? FlightId,
        string Callsign,
        string Reason,
        string Utc,
        bool Debrief);

    /// <summary>Poste IA exploitable côté client.</summary>
    public sealed record AiOptions(
        bool Enabled,
        bool Solo,
        bool Room = false,
        string? Level = null,
        // Voix synthétique du navigateur.
        bool Voice = false,
        string? Status = null,
        // Postes des avions IA.
        IReadOnlyList<DORMETOR.Core.Ai.AiUnitInfo>? Units = null,
        string? State = null,
        DORMETOR.Core.Ai.AiExpected? Expected = null,
        string? Feedback = null,
        DORMETOR.Core.Ai.AiDecisionView? Last = null,
        bool Readback = false,
        bool SayAgain = false,
        // Poste tenu par un humain.
        bool Human = false,
        // Indicatif du poste ouvert sur COM1.
        string? UnitOnCom1 = null,
        bool Paused = false,
        bool Ears = false,
        bool Training = false,
        DORMETOR.Core.Ai.HeardCall? Heard = null,
        // Niveau de bruit radio ; null = audio net.
        int? Signal = null,
        string? Coverage = null,
        DORMETOR.Core.Ai.LightSignal? Light = null,
        // Informations spécifiques détectées.
        string? Special = null,
        bool OnFinal = false,
        // Un debrief est à offrir sur ce vol.
        bool Debrief = false,
        bool Unreadable = false);
}
