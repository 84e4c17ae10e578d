// Starts one stand-in for an outside program or service: dotnet run --project stubs -- <name> [options].
// Each stand-in is one file of this folder and says at its top what it stands in for.
using DORMETOR.Stubs;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var name = args.FirstOrDefault() ?? "";
var rest = args.Skip(1).ToArray();
Func<string[], CancellationToken, Task>? run = name switch
{
    "xplane" => XPlaneStub.RunAsync,
    "msfs" => MsfsStub.RunAsync,
    "condor" => CondorFeeder.RunAsync,
    "anthropic" => AnthropicStub.RunAsync,
    "deepgram" => DeepgramStub.RunAsync,
    "voice" => VoiceSidecarStub.RunAsync,
    "livekit" => LiveKitStub.RunAsync,
    "updates" => UpdateServerStub.RunAsync,
    "maps" => MapDataStub.RunAsync,
    "skybriefing" => SkybriefingStub.RunAsync,
    _ => null,
};
if (run is null)
{
    Console.Error.WriteLine("stand-ins: xplane | msfs | condor | anthropic | deepgram | voice | livekit | updates | maps | skybriefing");
    return 1;
}
await run(rest, stop.Token);
return 0;
