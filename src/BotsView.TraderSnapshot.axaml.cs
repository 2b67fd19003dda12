using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalnoVio.Snapshot;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
    public BotsView()
    {
        InitializeComponent();
        // One bubbling handler on the control catches clicks from every child button, and OnClick
        // dispatches them by button Name.
        AddHandler(Button.ClickEvent, OnClick, Avalonia.Interactivity.RoutingStrategies.Bubble);
        Loaded += (_, _) => UiLog.Info("BotsView", "loaded");
        Unloaded += (_, _) => UiLog.Info("BotsView", "unloaded");
    }

    // Last snapshot content signature + last programmatically pushed tuner
    // values. Lets us skip the ItemsSource reassignment when nothing changed.
    private string? _lastSig;
    private string? _lastPushedComboSide;
    private string? _lastPushedArbMaxSum, _lastPushedCrossArbMaxSum;

    public void Apply(TraderSnapshot snap)
    {
        // _lastSig starts null, so the first snapshot always rebinds unless its Signature is also
        // null.
        bool newData = _lastSig != snap.Signature;

        if (newData)
        {
            _lastSig = snap.Signature;
            // Rebind only when the data actually changed — re-binding the
            // same row instances each tick triggers Avalonia's visible ~300 ms
            // selection-toggle pass on every UI timer tick.
            Runs.ItemsSource      = snap.Bots?.Runs      ?? [];
            // A null Bots block binds empty lists, which clears stale rows instead of leaving them
            // shown.
            ComboSides.ItemsSource = snap.Bots?.ComboSides ?? [];
            ArbLegs.ItemsSource    = snap.Bots?.ArbLegs    ?? [];
            EmptyHint.Text = snap.Bots?.EmptyHint ?? "(no data — trader not running?)";
        }

        // These inputs are UI controls, not display-only fields. A combo-side
        // bot can finish while the user is typing; a periodic Apply must not
        // overwrite their unsaved edit.
        if (_lastPushedComboSide != snap.Tuner.ComboSideRatio.ToString() &&
            !ComboSideBox.IsFocused)
        {
            ComboSideBox.Text = snap.Tuner.ComboSideRatio.ToString();
            // The pushed value is remembered so that once focus leaves, the box is rewritten only
            // when the trader's value changes. A user's unsubmitted text survives ticks that carry
            // the same value.
            _lastPushedComboSide = snap.Tuner.ComboSideRatio.ToString();
        }
        // Same rationale as ComboSideBox above.
        if (_lastPushedArbMaxSum != snap.Tuner.ArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture) &&
            !ArbMaxSumBox.IsFocused)
        {
            ArbMaxSumBox.Text = snap.Tuner.ArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _lastPushedArbMaxSum = snap.Tuner.ArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Same rationale as ComboSideBox above.
        if (_lastPushedCrossArbMaxSum != snap.Tuner.CrossArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture) &&
            !CrossArbMaxSumBox.IsFocused)
        {
            CrossArbMaxSumBox.Text = snap.Tuner.CrossArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _lastPushedCrossArbMaxSum = snap.Tuner.CrossArbMaxSum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        // Clicks whose source is not a Button are ignored.
        if (e.Source is not Button b) return;
        switch (b.Name)
        {
            case "BtnSideApply":
                // Empty or non-integer text is silently dropped and no command is sent. This parse
                // uses the current culture.
                if (int.TryParse(ComboSideBox?.Text?.Trim(), out var cs))
                    UserCommand.TrySetComboSideRatio(ToLogical(), cs);
                break;
            case "BtnArbAApply":
                // Invariant culture makes '.' the decimal separator on every locale, so "0.98"
                // parses the same everywhere.
                if (decimal.TryParse(ArbMaxSumBox?.Text?.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var am))
                    UserCommand.TrySetArbMaxSum(ToLogical(), am);
                break;
            case "BtnArbBApply":
                if (decimal.TryParse(CrossArbMaxSumBox?.Text?.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var bm))
                    UserCommand.TrySetCrossArbMaxSum(ToLogical(), bm);
                break;
        }
    }
}
