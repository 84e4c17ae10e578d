using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Serialisation partagée de l'état des avions pour les messages /atc.
///
/// Les noms de clés sont choisis pour être consommés directement par le JS de /atc ; les
/// listes sont des tableaux JSON.
/// </summary>
public sealed partial class StateHub
{
    /// <summary>Trace VHF d'un appareil dans l'état de l'avion (/atc UI).</summary>
    public sealed record VoiceFlightView(
        string Identity,
        double? TxSeconds,
        bool SteppedOn,
        bool Held,
        double? TxFreq = null);

    /// <summary>
    /// Canal radio de la salle : file d'attente, diffusion.
    /// <see cref="Hear"/> = identités que ce client entend ;
    /// <see cref="Channels"/> = ensembles audibles connus ; <see cref="Listen"/> = fréquences
    /// surveillées ; <see cref="Rf"/> = valeurs radio par identité.
    /// </summary>
    public sealed record VoiceBlock(
        bool Enabled,
        int MaxSeconds,
        DORMETOR.Core.Flights.VoiceCoordinator.TxView? Mine,
        bool Held,
        IReadOnlyList<DORMETOR.Core.Flights.VoiceCoordinator.TxView> Tx,
        IReadOnlyList<string> HeldIdentities,
        IReadOnlyList<string>? Hear = null,
        IReadOnlyList<DORMETOR.Core.Flights.VoiceCoordinator.ChannelView>? Channels = null,
        IReadOnlyList<double>? Listen = null,
        IReadOnlyDictionary<string, int>? Rf = null);

    /// <summary>
    /// Unité radio exposée au panneau /atc.
    /// </summary>
    [SuppressMessage("Design", "CA1034:Do not nest type",
        Justification = "UnitView est la projection des unités radio, exposée sous " +
                        "StateHub.UnitView dans la signature d'AtcMessage.Units.")]
    public sealed record UnitView(string Key, string Name, string Type,
        bool Hx, bool Active, string Class, string Frequency);

    /// <summary>
    /// Message 1 Hz du hub /atc : un seul par client et par tick. <see cref="Flights"/> porte
    /// l'état des appareils, <see cref="Units"/> l'état radio des unités, <see cref="Scenarios"/>
    /// les cartes de scénario.
    /// </summary>
    public sealed partial record AtcMessage(
        string Type,
        SessionView Session,
        IReadOnlyList<AtcFlightView> Flights,
        IReadOnlyList<UnitView> Units,
        IReadOnlyList<ScenarioCard> Scenarios,
        int Clients,
        int Pilots,
        int Controllers,
        string ServerTime,
        // Examen — null quand il n'y a rien à afficher pour ce client.
        ExamView? Exam = null,
        // Horloge de la salle — null quand la salle tourne à l'unité.
        double? TimeFactor = null,
        // Micro de l'examinateur — null quand il n'a jamais émis.
        AudioStore.MicView? ExaminerMic = null,
        // Examen en salle géré depuis le panneau web.
        bool ExamKit = false,
        // Carte de salle rejouée au tick.
        RoomView? Room = null,
        // Modalité d'affichage ; "desktop" par défaut.
        string Edition = "desktop",
        // Moniteur en lecture seule.
        bool Observer = false,
        // Canal radio de la salle — null quand le module est désactivé.
        VoiceBlock? Voice = null,
        // Moteur de l'équipe d'IA de la salle — null quand il n'y a rien à afficher.
        AiRoomView? Ai = null,
        // Horloge de la salle figée.
        bool RoomPaused = false,
        string? RoomPausedSince = null);
}
