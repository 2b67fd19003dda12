namespace TalnoVio.Desktop;

/// <summary>
/// One plain-English way to put cash in a hand.
/// </summary>
public sealed record CashIdea(
    string Id, string Emoji, string Title, string Category,
    int Speed, int LowUsd, int HighUsd, string Per, CashNeeds Needs,
    string How, string Link, string Watch = "");
