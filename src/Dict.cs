using System.Text.Json;

namespace WordPeek;

/// <summary>
/// One reading on a card: R the reading (kun readings with their okurigana), Sp a special
/// reading (△), IsHyogai a reading outside the standard table, Ex example words.
/// </summary>
public sealed record Reading(string R, List<string> Ex, bool Sp = false, bool IsHyogai = false);

/// <summary>
/// One kanji: J the character; K its form or forms in Korean use, '/'-separated; E the Korean
/// sound (empty where Korean has no counterpart); H the Korean meaning; G the grade (1–6 a
/// school year, 8 secondary school, 9 outside the table, 0 none); N a note.
/// </summary>
public sealed record Kanji(string J, string K, string E, string H, int G, List<Reading> On, List<Reading> Kun, string N = "");

/// <summary>
/// The kanji dictionary behind the cards, read from the embedded kanji.json, which names its
/// own source.
/// </summary>
public sealed class Dict
{
    public static readonly Dict Shared = Load();

    sealed record Data(string Source, List<Kanji> Kanji);

    readonly Dictionary<string, Kanji> byChar;
    public string SourceName { get; }
    public int Count => byChar.Count;

    Dict(Data data)
    {
        SourceName = data.Source;
        byChar = data.Kanji.ToDictionary(k => k.J);
    }

    static Dict Load()
    {
        using var stream = typeof(Dict).Assembly.GetManifestResourceStream("kanji.json")!;
        return new Dict(JsonSerializer.Deserialize<Data>(stream)!);
    }

    /// <summary>
    /// The kanji of the text that the dictionary holds, each once, in the order of their first
    /// appearance, at most max of them, and how many there are in all. Characters are read as
    /// code points, so one outside the BMP (𠮟) is one kanji.
    /// </summary>
    public (List<Kanji> found, int total) Lookup(string text, int max)
    {
        var found = new List<Kanji>();
        var seen = new HashSet<string>();
        foreach (var rune in text.EnumerateRunes())
        {
            var c = rune.ToString();
            if (byChar.TryGetValue(c, out var k) && seen.Add(c)) found.Add(k);
        }
        return (found.Take(max).ToList(), found.Count);
    }

    /// <summary>The code point of the character in hex, the anchor of its entry in the web dictionary.</summary>
    public static string CodePointHex(string character) => char.ConvertToUtf32(character, 0).ToString("x");
}
