using Avalonia.Media;

namespace TalnoVio.Desktop;

// BTC flow row for display
public sealed record BtcFlowRow(
    string Time,
    string Dir,
    IBrush DirFg,
    IBrush DirBg,
    string Amount,
    string Usd,
    string TxId);

// BTC transfer row for display
public sealed record BtcTransferRow(
    string Time,
    string Amount,
    string Usd,
    string From,
    string To,
    string TxId,
    IBrush AmountFg);
