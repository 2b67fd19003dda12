/*
 * Two positional records hold story data and script text; neither has behavior.
 */
using System.Collections.Generic;

namespace TalnoVio.Desktop;

/// <summary>
/// Record equality compares Facts by list reference, not by its contents.
/// </summary>
public sealed record Story(string Kind, string Headline, string Ticker, List<string> Facts, string Hook);
public sealed record ShortScript(string Title, string Script, string Description, string Hashtags);
