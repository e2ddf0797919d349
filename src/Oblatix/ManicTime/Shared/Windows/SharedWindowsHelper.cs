using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain this program runs in.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
