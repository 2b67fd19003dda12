using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One outside-spending report in the Super PACs list: who spent, FOR or AGAINST (coloured) which candidate.</summary>
public sealed record PacRow(string Spender, string Action, IBrush ActionFg, string Candidate, string Line, string Amount, string Url);
