/*
 * Holds the data for tarot features: card records that work out their display numeral, spreads
 * that name their positions, draws that point to a card by id with its orientation, saved
 * readings, and a store for the daily draw, the reading history and the best quiz score.
 */
namespace TalnoVio.Desktop;

/// <summary>One tarot card.</summary>
public sealed record TarotCard(int Id, string Name, string Suit, int Rank, string Symbol,
    string Keywords, string Upright, string Reversed, string Money)
{
    public bool Major => Suit == "Major";
    /// <summary>
    /// Major cards always use Tarot.Roman(Rank); other suits turn 1 and 11 to 14 into names, so
    /// Rank 12 gives "KNIGHT" and Rank 7 goes to Tarot.Roman.
    /// </summary>
    public string Numeral => Major ? Tarot.Roman(Rank) : Rank switch
    {
        1 => "ACE", 11 => "PAGE", 12 => "KNIGHT", 13 => "QUEEN", 14 => "KING", _ => Tarot.Roman(Rank)
    };
}

public sealed record TarotSpread(string Id, string Name, string Emoji, string Blurb, string[] Positions);

public sealed class TarotDraw
{
    /// <summary>
    /// Stores only an id, not the card record itself.
    /// </summary>
    public int CardId { get; set; }
    public bool Reversed { get; set; }
}

public sealed class TarotReading
{
    public DateTime Time { get; set; }
    public string Spread { get; set; } = "";
    public string Question { get; set; } = "";
    public List<TarotDraw> Cards { get; set; } = [];
    public string Ai { get; set; } = "";
}

public sealed class TarotStore
{
    public TarotDraw? Daily { get; set; }
    public string DailyDate { get; set; } = "";
    public List<TarotReading> Readings { get; set; } = [];
    public int QuizBest { get; set; }
}
