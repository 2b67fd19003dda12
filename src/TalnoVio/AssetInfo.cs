/*
 * Asset flags saying whether it can be traded and bought fractionally.
 */
namespace TalnoVio;

public sealed record AssetInfo(bool Tradable, bool Fractionable);
