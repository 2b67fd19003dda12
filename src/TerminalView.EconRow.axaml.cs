/*
 * Builds Avalonia controls in code for templated items. BuildEconRow returns an eight-column Grid
 * whose cells bind by property name (Day, When, Country, Impact, ImpactBg, Title, Actual,
 * Forecast, Previous) to whatever DataContext the row gets where the template is applied.
 * BuildEarnDaysPanel returns an empty horizontal StackPanel with 2-pixel spacing, for use as an
 * items panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop
{
    public partial class TerminalView : UserControl
    {
        private partial class RowTemplates
        {
            /// <summary>
            /// Each call creates a new Grid and new bindings, so every templated item gets its own
            /// control tree.
            /// </summary>
            public static object BuildEconRow(IServiceProvider serviceProvider)
            {
                // Seven columns have fixed pixel widths totalling 610, and the star column 4 takes
                // what is left. For example, a 900-pixel-wide row gives the title 290 pixels.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("110,80,60,90,*,90,90,90"),
                    Margin = new Thickness(0, 5, 0, 5)
                };

                // No Grid.SetColumn call here, so this block falls in column 0 by default.
                var day = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                day.Bind(TextBlock.TextProperty, new Binding("Day"));
                // The class lets styles with a .muted selector restyle this text, such as dimming
                // it.
                day.Classes.Add("muted");
                grid.Children.Add(day);

                var when = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(when, 1);
                when.Bind(TextBlock.TextProperty, new Binding("When"));
                grid.Children.Add(when);

                var country = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(country, 2);
                country.Bind(TextBlock.TextProperty, new Binding("Country"));
                grid.Children.Add(country);

                // Left alignment lets the badge size to its text instead of stretching across the
                // 90-pixel column.
                var impactBadge = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(impactBadge, 3);
                // The badge colour comes from the bound item's ImpactBg value, so each row can
                // colour its own impact level.
                impactBadge.Bind(Border.BackgroundProperty, new Binding("ImpactBg"));

                var impact = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.Bold
                };
                impact.Bind(TextBlock.TextProperty, new Binding("Impact"));
                // The text sits inside the badge, so only the badge is added to the grid.
                impactBadge.Child = impact;
                grid.Children.Add(impactBadge);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(title, 4);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                grid.Children.Add(title);

                var actual = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actual, 5);
                actual.Bind(TextBlock.TextProperty, new Binding("Actual"));
                // The foreground follows the "Accent" resource found up the control tree, and it
                // updates if that resource changes.
                actual.Bind(TextBlock.ForegroundProperty, actual.GetResourceObservable("Accent"));
                grid.Children.Add(actual);

                var forecast = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(forecast, 6);
                forecast.Bind(TextBlock.TextProperty, new Binding("Forecast"));
                grid.Children.Add(forecast);

                var previous = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(previous, 7);
                previous.Bind(TextBlock.TextProperty, new Binding("Previous"));
                previous.Classes.Add("muted");
                grid.Children.Add(previous);

                return grid;
            }

            public static object BuildEarnDaysPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority lets a local value set on the panel still override these
                // settings, while they outrank style setters.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
