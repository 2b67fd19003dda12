using System.Reflection;

namespace TalnoVio.Desktop;

/// <summary>
/// Exposes the displayed version and the user guide link; the version is computed once, when the
/// type is first used.
/// </summary>
public static class AppInfo
{
    public const string GuideUrl = "https://guide.example/user-guide";

    // Shows the informational version without its "+<suffix>" part,
    // falling back to the assembly version.
    public static string Version { get; } =
        typeof(AppInfo).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
        ?? "1.0";
}
