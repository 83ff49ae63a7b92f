using System;
using System.Runtime.CompilerServices;

namespace RetroFluxer.Services;

/// <summary>
/// Bezeichnung und Version von BruteFluxReader – einheitlich über alle
/// Oberflächen hinweg.
/// </summary>
public static class BruteFluxReader
{
    /// <summary>Reiner Programmname.</summary>
    public const string Name = "BruteFluxReader";

    /// <summary>Aktuelle Versionsnummer.</summary>
    public const string Version = "1.12";

    /// <summary>
    /// Shown together with Title wherever the program identifies itself.
    /// </summary>
    public const string Copyright = "© 2026 quabetro";

    /// <summary>Vollständige Bezeichnung einschließlich Version.</summary>
    public static string Title => Name + " " + Version;
}
