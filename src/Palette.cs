using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>
/// The shared colours of the screens (the same values as App.axaml and the views' own brush sets),
/// party colours, and the initials-and-colour avatars of people, funds and wallets.
/// </summary>
public static class Palette
{
    public static IBrush B(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

    public static readonly IBrush Green = B("#22C55E"), GreenBg = B("#14321F");
    public static readonly IBrush Red = B("#F85149"), RedBg = B("#3A1517");
    public static readonly IBrush Amber = B("#F5B83D"), AmberBg = B("#33280F");
    public static readonly IBrush Blue = B("#58A6FF"), BlueBg = B("#0F2440");
    public static readonly IBrush Muted = B("#7D8590"), MutedBg = B("#1C2430");
    public static readonly IBrush Dem = Blue, Rep = Red, Ind = B("#A78BFA");

    static readonly IBrush[] Avatars =
        [B("#1F6FEB"), B("#238636"), B("#8957E5"), B("#BF4B8A"), B("#D29922"), B("#1B7C83"), B("#DA3633"), B("#6E7681")];

    /// <summary>Up to two letters: the first of the first and last words ("Warren Buffett" → "WB").</summary>
    public static string Initials(string name)
    {
        var words = name.Split([' ', '-', '.', ',', '&'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}",
        };
    }

    /// <summary>The same key always gets the same colour (a stable hash, not string.GetHashCode).</summary>
    public static IBrush Avatar(string key)
    {
        uint h = 2166136261;
        foreach (char c in key) h = (h ^ c) * 16777619;
        return Avatars[h % (uint)Avatars.Length];
    }
}
