using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    /// <summary>
    /// The main assembly's informational version, without the source revision that the build
    /// appends after '+'.
    /// </summary>
    public string ApplicationVersionString { get; } =
        (MainAssembly.Current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? MainAssembly.Current.GetName().Version?.ToString() ?? "").Split('+')[0];
}
