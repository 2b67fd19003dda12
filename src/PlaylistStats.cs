/*
 * Carries four return figures, any of which may be null, plus two dated cumulative-percent curves.
 */
using System.Collections.Generic;

namespace TalnoVio.Desktop
{
    public sealed record PlaylistStats(double? Ret1M, double? Ret1Y, double? Ret3Y, double? SpyRet1Y, List<(System.DateTime Date, double CumRetPercent)> Curve1Y, List<(System.DateTime Date, double CumRetPercent)> Spy1Y);
}
