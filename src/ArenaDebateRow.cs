/*
 * Holds one debate row's display values as an immutable positional record, with StanceFg as the
 * Avalonia brush that goes with the stance text.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Avalonia.Controls;
using Timer = System.Timers.Timer;

namespace TalnoVio.Desktop;

public sealed record ArenaDebateRow(
    string Emoji,
    string Name,
    string Stance,
    global::Avalonia.Media.IBrush StanceFg,
    string Argument);
