using Avalonia.Media;

namespace TalnoVio.Desktop;

// Data-grid row models. Brushes are pre-resolved so the XAML binds
// straight to colours for each cell.

// One inbound mint claim / Credit Check result.
public sealed record TransferRow(
    string Time, string Dir, IBrush DirFg, IBrush DirBg,
    string Amount, string Token, bool Tradeable, string? Symbol);

// One leader buy or sell (Whales tab feed).
public sealed record WhaleFeedRow(
    string Time, string Wallet, string Dir, IBrush DirFg, IBrush DirBg,
    string Amount, string Token, string? Symbol);
