using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
    /// <summary>One factor behind a rating: its name, the bar's fill and width, and why.</summary>
    public sealed record FactorRow(string Name, IBrush Fill, double Width, string Why);

    /// <summary>One question to the assistant and its answer, with the sources it cites.</summary>
    public sealed class AiTurn : INotifyPropertyChanged
    {
        private string _answer = "";
        private List<AiSource> _sources = new();

        public string Question { get; init; } = "";

        public string Answer
        {
            get => _answer;
            // Raises PropertyChanged on every assignment, so an answer can be filled in after the
            // turn is shown.
            set { _answer = value; Changed(nameof(Answer)); }
        }

        public List<AiSource> Sources
        {
            get => _sources;
            // Always raises PropertyChanged, even when the same list is set again; edits made
            // inside the current list raise nothing, so the screen sees new sources only when a
            // new list is assigned.
            set { _sources = value; Changed(nameof(Sources)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional skips raising when nothing is subscribed.
        /// </summary>
        private void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
