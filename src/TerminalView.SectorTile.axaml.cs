/*
 * Builds, in code, the controls for three item templates of the terminal view: a quote row, a
 * three-column panel and a clickable sector tile. Each builder returns a new control whose parts
 * are bound by property name to the data context it receives. Only the sector tile uses the
 * service provider, to find the hosting TerminalView and attach its click handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    private partial class RowTemplates
    {
        public static object BuildBoardQuoteRow(IServiceProvider serviceProvider)
        {
            // The name column takes the remaining width, the chart column is fixed at 56, and the
            // price and badge columns size to their content.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,56,Auto,Auto"),
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Binding paths such as Name and Points are resolved against each row's data context
            // once it is assigned, so the item type must expose these property names.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(nameText);

            var chart = new LineChart
            {
                Compact = true,
                Height = 20.0
            };
            // Column 1 is the fixed 56-wide column, and the fixed Height of 20 keeps the compact
            // chart within the row's text height.
            Grid.SetColumn(chart, 1);
            chart.Bind(LineChart.PointsProperty, new Binding("Points"));
            chart.Bind(LineChart.BaselineProperty, new Binding("Baseline"));
            chart.Margin = new Thickness(4.0, 0.0, 4.0, 0.0);
            row.Children.Add(chart);

            var priceText = new TextBlock
            {
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4.0, 0.0, 8.0, 0.0),
                MinWidth = 64.0,
                TextAlignment = TextAlignment.Right
            };
            // Each row is its own Grid, so Auto columns differ from row to row; MinWidth 64 with
            // right alignment keeps short prices lined up across rows.
            Grid.SetColumn(priceText, 2);
            priceText.Bind(TextBlock.TextProperty, new Binding("Price"));
            row.Children.Add(priceText);

            var changeBadge = new Border
            {
                CornerRadius = new CornerRadius(5.0),
                Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
                MinWidth = 58.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(changeBadge, 3);
            // The badge background and text colour come from ChangeBg and ChangeFg on the item, so
            // any colour choice is made in the data, not here.
            changeBadge.Bind(Border.BackgroundProperty, new Binding("ChangeBg"));

            var changeText = new TextBlock
            {
                FontSize = 11.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            changeText.Bind(TextBlock.TextProperty, new Binding("Change"));
            changeText.Bind(TextBlock.ForegroundProperty, new Binding("ChangeFg"));
            changeBadge.Child = changeText;
            row.Children.Add(changeBadge);

            return row;
        }

        public static object BuildThreeColumnGrid(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // Setting Columns at Template priority lets a value set directly on the panel take
            // precedence over this one.
            panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return panel;
        }

        public static object BuildSectorTile(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                BorderThickness = new Thickness(0.0),
                CornerRadius = new CornerRadius(6.0),
                Margin = new Thickness(2.0),
                Padding = new Thickness(4.0, 8.0, 4.0, 8.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Background"));
            // If the provider has no root object provider, or the root is not a TerminalView, the
            // tile is still built but has no click handler.
            if (serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider
                && rootProvider.RootObject is TerminalView view)
            {
                button.Click += view.Sector_Click;
            }
            // The item's Symbol is stored on the button as its Tag.
            button.Bind(Control.TagProperty, new Binding("Symbol"));

            var content = new StackPanel();

            var nameText = new TextBlock
            {
                FontSize = 11.0,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(nameText);

            var changeText = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            changeText.Bind(TextBlock.TextProperty, new Binding("Change"));
            content.Children.Add(changeText);

            button.Content = content;
            return button;
        }
    }
}
