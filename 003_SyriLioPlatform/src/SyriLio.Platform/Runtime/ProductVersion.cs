/*
 * Resolves the product version once from the entry assembly, or from this assembly when there is
 * no entry assembly. It tries the informational version first, then the assembly version, and
 * falls back to the Baseline constant.
 */
using System.Reflection;

namespace SyriLio.Platform.Runtime;

public static class ProductVersion
{
    public const string Baseline = "1.0.5";

    public static string Current { get; } = ResolveCurrent();

    public static string Display => "v" + Current;

    private static string ResolveCurrent()
    {
        Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Drops build metadata after the first '+', so "1.2.3+abc" becomes "1.2.3".
            string clean = informationalVersion.Split('+', 2)[0].Trim();
            if (!string.IsNullOrWhiteSpace(clean))
                return clean;
        }

        Version? assemblyVersion = assembly.GetName().Version;
        if (assemblyVersion is not null)
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";

        return Baseline;
    }
}
