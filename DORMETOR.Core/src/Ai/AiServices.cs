using System;
using System.Collections.Generic;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>The AI's whole dependency set — only Procedures, Templates and Speaker are needed,
/// Airspaces may be null; LogFolder is where the AI writes its logs; Ground answers when the
/// pilot asks the AI to keep ground control; AtisLetter reports the current letter per airport;
/// PilotTransmitting relays the client's transmit state so the AI holds its own transmissions
/// while the pilot is speaking; Transcriber turns a speech session's audio into text; Corrections
/// holds the transcript corrections; Normalizer bounds the Brain's tokens before anything else
/// sees them; Rules is the policy the assistants consult; Brain answers the well-formed
/// utterances the templates can't; ChannelBusy and LastCarrierEnd report the frequency's
/// carrier state.</summary>
public sealed record AiServices(
    ProcedureStore Procedures,
    RtfTemplates Templates,
    IAiSpeaker Speaker,
    Func<IReadOnlyList<Airspace>>? Airspaces,
    string? LogFolder = null,
    IAiGroundControl? Ground = null,
    Func<Room, string, string>? AtisLetter = null,
    Func<Flight, bool>? PilotTransmitting = null,
    ITranscriber? Transcriber = null,
    CorrectionStore? Corrections = null,
    Normalizer? Normalizer = null,
    RtfRules? Rules = null,
    Brain? Brain = null,
    Func<string, double?, bool>? ChannelBusy = null,
    Func<string, double?, VoiceCoordinator.CarrierEnd?>? LastCarrierEnd = null);

/// <summary>One speech session's outcome: Verdict is the class the pilot hears, Feedback the
/// readable line, Heard the structured record it logs. A null Decision means the receipt line
/// suffices.</summary>
public sealed record UtteranceResult(string? Verdict, string? Feedback, Decision? Decision, HeardCall? Heard);

/// <summary>One heard call for the log. Normalized is the wording handed to templates and
/// brain.</summary>
public sealed record HeardCall(
    string Transcript,
    double Confidence,
    string Verdict,
    string? Feedback,
    string Utc,
    string? Template = null,
    string? Normalized = null);
