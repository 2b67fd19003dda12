using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoVio.Desktop;

/// <summary>One row for the Intent list: a post's text and its intent.</summary>
public sealed record PostRow(string Text, string Intent);
