using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;

namespace TalnoVio.Desktop.Tests;

/// <summary>The goal planner as the main window joins it: shown, then ActivateAsync(host) with a simulated account.</summary>
public class PlannerViewTests
{
    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>The big figures under their labels (CHANCE OF REACHING GOAL, LIKELY (MIDDLE), …).</summary>
    static Dictionary<string, string> Stats(PlannerView view) => Get<WrapPanel>(view, "PlanStats").Children.OfType<StackPanel>()
        .ToDictionary(s => ((TextBlock)s.Children[0]).Text!, s => ((TextBlock)s.Children[1]).Text!);

    static double Money(string s) => double.Parse(s.TrimStart('$').TrimEnd('M', 'K'), CultureInfo.InvariantCulture)
        * (s.EndsWith('M') ? 1e6 : s.EndsWith('K') ? 1e3 : 1);

    [AvaloniaFact]
    public async Task AGoalPlan_BandsSuccessAndTheMonthlyFor80_AccountValue_AndAnEmptyGoal()
    {
        var host = BotHost.Create(BotEngineTests.Config(_ => { }), false, true);
        var view = new PlannerView();
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync(host);

        Get<TextBox>(view, "GoalName").Text = "House";
        Get<NumericUpDown>(view, "GoalBox").Value = 500_000;
        Get<NumericUpDown>(view, "MonthlyBox").Value = 300;
        Get<NumericUpDown>(view, "YearsBox").Value = 15;
        Get<ComboBox>(view, "MixBox").SelectedIndex = 1;
        Assert.Equal("Classic 60/40: historically ~7%/yr with moderate swings.", Get<TextBlock>(view, "MixNote").Text);
        var s = Stats(view);
        Assert.Equal("$79K", s["YOU PUT IN"]);   // 25,000 saved + 300 a month for 15 years
        Assert.True(Money(s["BAD MARKETS (10%)"]) < Money(s["LIKELY (MIDDLE)"]) && Money(s["LIKELY (MIDDLE)"]) < Money(s["GOOD MARKETS (90%)"]));
        int chance = int.Parse(s["CHANCE OF REACHING GOAL"].TrimEnd('%'));
        Assert.InRange(chance, 0, 79);
        var advice = System.Text.RegularExpressions.Regex.Match(Get<TextBlock>(view, "PlanAdvice").Text!, @"^House: (\d+)% chance at \$300/month\. Saving about \$([\d,]+)/month would raise it to ~80%, or give it a few more years\.$");
        Assert.True(advice.Success, Get<TextBlock>(view, "PlanAdvice").Text);
        Assert.Equal(chance, int.Parse(advice.Groups[1].Value));

        // Saving the amount it names gives about an 80% chance, and the plan reads as on track.
        Get<NumericUpDown>(view, "MonthlyBox").Value = decimal.Parse(advice.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture);
        Assert.InRange(int.Parse(Stats(view)["CHANCE OF REACHING GOAL"].TrimEnd('%')), 76, 86);
        view.UpdateLayout();
        Assert.Contains(Get<Canvas>(view, "PlanCanvas").Children.OfType<TextBlock>(), t => t.Text == "goal $500K");
        Assert.Equal(3, Get<Canvas>(view, "PlanCanvas").Children.OfType<Avalonia.Controls.Shapes.Polyline>().Count());   // the 10/50/90 bands

        Get<Button>(view, "UseAccountButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestEnv.Until(() => Get<NumericUpDown>(view, "StartBox").Value == 100_000m, seen: () => $"{Get<NumericUpDown>(view, "StartBox").Value}");

        // An emptied goal box plans for the $1M default.
        Get<NumericUpDown>(view, "GoalBox").Value = 1_000_000;
        var million = Stats(view);
        Get<NumericUpDown>(view, "GoalBox").Value = null;
        Assert.Equal(million, Stats(view));
        view.UpdateLayout();
        Assert.Contains(Get<Canvas>(view, "PlanCanvas").Children.OfType<TextBlock>(), t => t.Text == "goal $1.00M");
    }
}
