/*
 * Shows a rolling list of trades pushed by the shared ClusterService, and lets the user set that
 * service's minimum trade amount.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalnoVio.Api;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    public ObservableCollection<SmartTrade> Trades { get; } = [];

    public SmartMoneyView()
    {
        InitializeComponent();
    }

    private void OnMinTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Non-numeric or negative input is ignored, so the service keeps its last accepted
        // minimum.
        if (int.TryParse(MinAmountBox.Text, out var min) && min >= 0)
            ClusterService.Instance.SetMinAmount(min);
    }

    private void OnClear(object? sender, RoutedEventArgs e)
        => Trades.Clear();

    protected override void OnInitialized()
    {
        base.OnInitialized();
        ClusterService.Instance.LogPulled += OnLogPulled;
    }

    private void OnLogPulled(List<SmartTrade> batch)
    {
        // Batches that arrive while the view is hidden are dropped, not queued.
        if (!IsVisible) return;
        // Each trade goes in at index 0, so a batch with amounts 5, 9, 2 ends up on top as 2, 5,
        // 9, above earlier trades. Past 200 items, the oldest are trimmed from the end.
        foreach (var trade in batch.OrderByDescending(t => t.Amount))
            Trades.Insert(0, trade);
        while (Trades.Count > 200) Trades.RemoveAt(Trades.Count - 1);
    }
}
