using System;
using System.Reflection;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The version a built assembly carries, in the same form as a plugin's version constant.</summary>
internal static class AssemblyVersions
{
    /// <summary>
    /// The informational version without its "+metadata" suffix when the build sets one;
    /// otherwise the assembly version as major.minor.build, so 0.3.40.0 reads "0.3.40".
    /// </summary>
    internal static string Of(Assembly assembly)
    {
        if (assembly == null) throw new ArgumentNullException(nameof(assembly));
        string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int metadataStart = informational.IndexOf('+');
            return (metadataStart >= 0 ? informational.Substring(0, metadataStart) : informational).Trim();
        }
        Version version = assembly.GetName().Version;
        if (version == null) return "";
        return version.Build >= 0 ? version.ToString(3) : version.ToString(2);
    }
}
