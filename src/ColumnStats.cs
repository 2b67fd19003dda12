namespace TalnoVio.Desktop;

/// <summary>Small statistics over columns with gaps.</summary>
public static class ColumnStats
{
    /// <summary>Median of the values present (nulls and NaN left out); null when none is.</summary>
    public static double? Median(IEnumerable<double?> values)
    {
        var v = values.Where(x => x is double d && !double.IsNaN(d)).Select(x => x!.Value).Order().ToList();
        if (v.Count == 0) return null;
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }
}
