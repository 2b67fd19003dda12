using System;

namespace TalnoVio.Desktop;

// Raw on-chain transfer
public sealed record BtcTransfer(
    DateTime Time,
    decimal Btc,
    string From,
    string To,
    string TxId,
    int Block);
