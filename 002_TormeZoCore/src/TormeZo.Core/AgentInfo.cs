using System.Reflection;

namespace TormeZo.Core;

/// <summary>The running agent's version, and how a package is named in the store.</summary>
public static class AgentInfo
{
    /// <summary>The service's informational version, without the "+commit" suffix.</summary>
    public static string Version { get; } =
        (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];

    /// <summary>major*10000 + minor*100 + build of <see cref="Version"/>.</summary>
    public static int VersionCode { get; } = Code(Version);

    internal static int Code(string version)
    {
        var parts = version.Split('-')[0].Split('.');
        int P(int i) => i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;
        return P(0) * 10000 + P(1) * 100 + P(2);
    }

    /// <summary>The package as an RTDB key: '.' is not allowed there.</summary>
    public static string StoreKey(string package) => package.Replace('.', '_');
}
