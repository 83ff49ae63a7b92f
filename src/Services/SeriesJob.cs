/*
 * Holds the settings for reading a series of disks and a record of each disk's outcome.
 * SeriesResult turns its verdict and extra facts into localized display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services
{
    /// <summary>Einstellungen einer Disketten-Serie.</summary>
    public sealed class SeriesOptions
    {
        public required string Port { get; init; }
        public required string Drive { get; init; }
        public bool FortyTrack { get; init; }
        public bool Drive525 { get; init; }
        public required string Folder { get; init; }
        public string Density { get; init; } = "auto";
        /// <summary>Dateinamens-Präfix (z. B. „Scope_").</summary>
        public string Prefix { get; init; } = "";
        public int Start { get; init; } = 1;
        public int Retries { get; init; } = 5;
        public SeriesScp Scp { get; init; }
    }

    public sealed class SeriesResult
    {
        public int Number;
        public string Name = "";
        public string Format = "";
        public SeriesVerdict Verdict;
        public string Detail = "";
        public List<string> Files = new();
        public int Found, Total;
        public int Retried;
        public string? SameAs;
        /// <summary>
        /// Set to local time when the result object is created, not when reading begins.
        /// </summary>
        public DateTime Started = DateTime.Now;
        public TimeSpan Duration;

        /// <summary>
        /// Empty parts are dropped before joining, so no stray separators appear; for example,
        /// empty Detail, null SameAs and Retried 2 yield only the localized retry text for two
        /// tracks.
        /// </summary>
        public string Note => string.Join(" · ", new[]
        {
            Detail,
            SameAs != null ? Loc.TrF($"gleicher Inhalt wie {SameAs}") : "",
            Retried == 1 ? Loc.Tr("1 Spur erst nach Wiederholung")
                : Retried > 1 ? Loc.TrF($"{Retried} Spuren erst nach Wiederholung") : ""
        }.Where(x => x.Length > 0));

        /// <summary>
        /// Any verdict value not listed, including one never assigned, shows the "nicht gelesen"
        /// label.
        /// </summary>
        public string VerdictText => Verdict switch
        {
            SeriesVerdict.Good => Loc.Tr("fehlerfrei"),
            SeriesVerdict.Protected => Loc.Tr("kopiergeschützt"),
            SeriesVerdict.Faulty => Loc.Tr("fehlerhaft"),
            SeriesVerdict.Empty => Loc.Tr("leer"),
            _ => Loc.Tr("nicht gelesen"),
        };
    }
}
