using System.Reflection;

namespace RaporViewer.Api.Services;

/// <summary>
/// Application version, read from the <see cref="AssemblyInformationalVersionAttribute"/>,
/// falling back to the assembly version and then to "0.0.0".
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// The informational version can carry a suffix after the numeric part, so the value is not
    /// always a plain dotted number.
    /// </summary>
    public static string Current =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "0.0.0";
}
