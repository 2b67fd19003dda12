using System.IO;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>
/// The Discord + X links shown on the sign-in screen once signed out, so a crew can recruit or
/// point someone at support before they have an account. Persisted as social.json so updating
/// the URLs never needs a rebuild — and so a build with the placeholders starts empty rather than
/// sending people to dead links.
/// </summary>
public sealed class SocialLinks
{
    private static string FilePath => Path.Combine(BotHost.UserDataDir, "social.json");

    public string DiscordInvite { get; set; } = "";
    public string XHandle { get; set; } = "";

    public static SocialLinks Load()
    {
        try
        {
            // A missing, null or unreadable file yields empty links, which the sign-in screen can
            // treat as nothing to show.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SocialLinks>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // Failure to write is silent; the in-memory values stay in use for this run.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (IOException) { }
    }
}
