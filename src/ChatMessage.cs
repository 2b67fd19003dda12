using System.ComponentModel;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One bubble of the Research screen's AI chat: a question, or an answer whose text grows as it streams in.</summary>
public sealed class ChatMessage : INotifyPropertyChanged
{
    string _text = "";

    public Color Back { get; private init; }
    public string Text { get => _text; set { _text = value; PropertyChanged?.Invoke(this, new(nameof(Text))); } }
    public event PropertyChangedEventHandler? PropertyChanged;

    public static ChatMessage User(string text) => new() { Back = Color.Parse("#1E2A3A"), Text = text };
    public static ChatMessage Assistant(string text) => new() { Back = Color.Parse("#161D27"), Text = text };
}
