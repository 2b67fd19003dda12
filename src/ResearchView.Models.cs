/*
 * Holds the nested data types behind ResearchView: factor bars for a rating, rows of text values,
 * and assistant turns that pair a question with its answer and cited sources. Only AiTurn raises
 * change notifications, so its answer and sources can be replaced after the turn is first shown.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
    /// <summary>One factor behind a rating: its name, the bar's fill and width, and why.</summary>
    public sealed record FactorRow(string Name, IBrush Fill, double Width, string Why);

    public sealed class AiSource
    {
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Every field holds text and defaults to an empty string, never null.
    /// </summary>
    public sealed class Row
    {
        public string Name { get; set; } = "";
        public string PctHeld { get; set; } = "";
        public string Value { get; set; } = "";
        public string Change { get; set; } = "";
        public string Date { get; set; } = "";
    }

    /// <summary>One question to the assistant and its answer, with the sources it cites.</summary>
    public sealed class AiTurn : INotifyPropertyChanged
    {
        private string _answer = "";
        private List<AiSource> _sources = new();

        public string Question { get; init; } = "";

        public string Answer
        {
            get => _answer;
            // Raises the notification on every set, even when the value is unchanged.
            set { _answer = value; Changed(nameof(Answer)); }
        }

        public List<AiSource> Sources
        {
            get => _sources;
            // Only replacing the whole list notifies; adding to the current list raises no event.
            set { _sources = value; Changed(nameof(Sources)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
