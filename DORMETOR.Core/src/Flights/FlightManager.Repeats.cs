/*
 * Adds two nested records to the partial FlightManager: four init-only FinalInfo properties, and
 * PermanentOptions, whose four options are all nullable.
 */
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Config;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Sources;
using System;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    public sealed partial record FinalInfo
    {
        public bool Aligned { get; init; }

        public bool Clicked { get; init; }

        public double TouchdownLat { get; init; }

        public double TouchdownLon { get; init; }
    }

    /// <summary>
    /// Every parameter defaults to null, so a caller can name only the options it needs.
    /// </summary>
    public sealed record PermanentOptions(TimeSpan? TimeLimit = null, TimeSpan? CloseWhenEmptyAfter = null,
        AiSettings? Ai = null, bool? PartyLine = null);
}
