/*
 * Loads this control's XAML markup when constructed and defines three plain text holders: a
 * labelled link, a table row, and a question with its answer and sources.
 */
using System.Collections.ObjectModel;
using System.Net.Http;

using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop
{
    public partial class ResearchView : UserControl
    {
        public ResearchView()
        {
            // Builds the control tree from markup, so anything declared in the XAML exists only
            // after this call.
            AvaloniaXamlLoader.Load(this);
        }

        public sealed class Source
        {
            public string Label { get; set; } = "";
            public string Url { get; set; } = "";
        }

        public sealed class Row
        {
            public string Name { get; set; } = "";
            public string PctHeld { get; set; } = "";
            public string Value { get; set; } = "";
            public string Change { get; set; } = "";
            public string Date { get; set; } = "";
        }

        public sealed class QA
        {
            public string Question { get; set; } = "";
            public string Answer { get; set; } = "";
            /// <summary>
            /// Starts empty rather than null; an observable list notifies bindings as sources are
            /// added or removed.
            /// </summary>
            public ObservableCollection<Source> Sources { get; set; } = new();
        }
    }
}
