using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

/// <summary>
/// Language switching for the entire UI. The string constants are German – at runtime
/// they are passed through the embedded English dictionary. This means the string
/// always stands in the code, and only a missing dictionary entry results in German
/// in English texts.
/// </summary>
public static class Loc
{
    public static string Lang { get; private set; } = "de";   // "de" | "en"

    public static bool English => Lang == "en";

    /// <summary>"de" for a German UI culture, otherwise "en".</summary>
    internal static string DefaultLanguage =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

    /// <summary>The culture for the current language – for number and date formatting.</summary>
    public static CultureInfo Culture => English ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("de-DE");

    // Decimal separator per language.
    public static string FormatSize(long b) => b < 1024 ? $"{b} B"
        : b < 1048576 ? string.Create(Culture, $"{b / 1024.0:0.#} KB")
        : string.Create(Culture, $"{b / 1048576.0:0.##} MB");

    /// <summary>Raised when the language changes – the window rebuilds itself.</summary>
    public static event Action? Changed;

    public static void SetLanguage(string lang)
    {
        // An unknown language code falls back to the UI culture's default instead of being
        // rejected.
        var l = lang is "de" or "en" ? lang : DefaultLanguage;
        // Listeners are only notified on a real change, so setting the same language again does
        // not trigger a window rebuild.
        if (l == Lang) return;
        Lang = l;
        Changed?.Invoke();
    }

    static Dictionary<string, string>? _en;
    // German template → English template with numbered placeholders, sorted by masked length
    // so the most specific template wins.
    static List<(Regex Rx, string En)>? _templates;

    /// <summary>German string literals → English, from the embedded Strings.en.json.</summary>
    static Dictionary<string, string> Table()
    {
        // The table is built once; a missing or broken resource leaves it empty, so all text stays
        // German without raising an error.
        if (_en is not null) return _en;
        _en = new(StringComparer.Ordinal);
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Strings.en.json", StringComparison.Ordinal));
            if (res is not null)
            {
                using var s = asm.GetManifestResourceStream(res)!;
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
                // Keys are normalised in the same way as lookups, so CRLF line breaks in the
                // dictionary still match.
                if (d is not null) foreach (var (k, v) in d) _en[Norm(k)] = v;
            }
        } catch { }
        return _en;
    }

    /// <summary>Collected literals that have no dictionary entry.</summary>
    static readonly HashSet<string> _missing = [];
    public static IReadOnlyCollection<string> Missing { get { lock (_missing) return [.. _missing]; } }

    // Line breaks in the source is display formatting – the dictionary key uses \n.
    static string Norm(string s) => s.Replace("\r\n", "\n");

    public static string Tr(string de)
    {
        if (!English || string.IsNullOrEmpty(de)) return de;
        if (Table().TryGetValue(Norm(de), out var e)) return e;
        // Missing texts are collected under a lock because translation may run off the UI thread.
        lock (_missing) _missing.Add(de);   // remembered as missing
        return de;
    }

    /// <summary>
    /// Interpolated text: the format string is translated first, then filled with the arguments.
    /// If the translated format does not fit the arguments, the German format is used.
    /// </summary>
    public static string TrF(FormattableString fs)
    {
        var fmt = Tr(fs.Format);
        // A translated format whose placeholders do not fit the arguments falls back to the German
        // format instead of throwing.
        try { return string.Format(Culture, fmt, fs.GetArguments()); }
        catch (FormatException) { return string.Format(Culture, fs.Format, fs.GetArguments()); }
    }

    /// <summary>Translate a UI text including its known pieces: whole string, line breaks, "·"-separated notes, "+" combinations, leading signs.</summary>
    public static string TrText(string? de)
    {
        if (!English || string.IsNullOrEmpty(de)) return de ?? "";
        if (Table().TryGetValue(Norm(de), out var e)) return e;
        // A multi-line text with no entry of its own is translated line by line, recursively.
        if (de.Contains('\n')) return string.Join("\n", de.Split('\n').Select(TrText));
        if (de.Contains(" · ")) return string.Join(" · ", de.Split(" · ").Select(TrPiece));
        return TrPiece(de);
    }

    static string TrPiece(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return p;
        var tbl = Table();
        // translate the content, keep leading/trailing whitespace
        string lead = p[..p.IndexOf(p.Trim()[0])], core, trail = p[(lead.Length + (core = p.Trim()).Length)..];
        if (tbl.TryGetValue(core, out var e)) return lead + e + trail;
        // trailing " …" (progress labels): translate the text before it
        if (core.EndsWith(" …") && core.Length > 2)
            return lead + TrPiece(core[..^2]) + " …" + trail;
        // combinations joined by " + "
        if (core.Contains(" + "))
            return lead + string.Join(" + ", core.Split(" + ").Select(TrPiece)) + trail;
        // placeholder templates from the dictionary: "failed: {0}" → any text with that prefix
        foreach (var (rx, en) in Templates())
        {
            var m = rx.Match(core);
            if (!m.Success) continue;
            // Captured values are translated as well, so a German piece inside a template argument
            // still comes out in English.
            object[] args = [.. m.Groups.Cast<Group>().Skip(1).Select(g => (object)TrText(g.Value))];
            // If a template's English text does not accept the arguments, the next template is
            // tried.
            try { return lead + string.Format(Culture, StripFormats(en), args) + trail; } catch (FormatException) { }
        }
        // Enumerations separated by ", " get translated element by element.
        if (core.Contains(", "))
            return lead + string.Join(", ", core.Split(", ").Select(TrPiece)) + trail;
        // Only the trimmed core is recorded as missing, so whitespace variants of the same text
        // collapse into one entry.
        lock (_missing) _missing.Add(core);   // remembered as missing
        return p;
    }

    /// <summary>
    /// German entries with placeholders ("{1} of {0} sectors", "failed: {0}") as regex
    /// templates, the one with the most fixed text first. The placeholders of the English
    /// text are renumbered to the order in which they appear in the German text.
    /// </summary>
    static List<(Regex Rx, string En)> Templates()
    {
        if (_templates is not null) return _templates;
        var list = new List<(Regex Rx, string En, int Mask)>();
        foreach (var (de, en) in Table())
        {
            if (!Regex.IsMatch(de, @"\{\d+(,[^}]*)?(:[^}]*)?\}")) continue;
            var parts = Regex.Split(de, @"\{\d+(?:,[^}]*)?(?::[^}]*)?\}");
            string masked = string.Join("", parts);
            // Templates with fewer than four fixed characters are dropped; they would match almost
            // any text.
            if (masked.Trim().Length < 4) continue;         // too few fixed characters
            string pattern = "^" + string.Join("(.+?)", parts.Select(x =>
                Regex.Escape(x.Replace("{{", "{").Replace("}}", "}")))) + "$";
            // reference the capture groups in their order of appearance
            var order = Regex.Matches(de, @"\{(\d+)").Select(x => int.Parse(x.Groups[1].Value)).ToList();
            // English placeholders are renumbered to capture order, e.g. German "{1} von {0}" with
            // English "{0} of {1}" becomes "{1} of {0}"; an index absent from the German text maps
            // to 0.
            string repl = Regex.Replace(en, @"\{(\d+)", x => "{" + Math.Max(0, order.IndexOf(int.Parse(x.Groups[1].Value))));
            list.Add((new Regex(pattern, RegexOptions.Singleline), repl, masked.Length));
        }
        // Most fixed text first, so a specific template wins over a shorter, more general one.
        return _templates = list.OrderByDescending(x => x.Mask).Select(x => (x.Rx, x.En)).ToList();
    }

    /// <summary>
    /// Format specifiers are removed because captured arguments are strings; alignment is kept.
    /// </summary>
    static string StripFormats(string f) => Regex.Replace(f, @"\{(\d+)(,[^:}]*)?:[^}]*\}", "{$1$2}");
}
