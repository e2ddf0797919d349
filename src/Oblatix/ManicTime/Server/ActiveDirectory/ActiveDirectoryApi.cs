/*
 * Lists the domain names of this computer's Active Directory forest behind an interface, on
 * Windows only.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
    ActiveDirectoryDomain[] GetDomains();
}

/// <summary>
/// The domains of the forest this computer belongs to.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public ActiveDirectoryDomain[] GetDomains()
    {
        using var forest = Forest.GetCurrentForest();
        // ToArray reads every domain before the using declaration disposes the forest.
        return forest.Domains.Cast<Domain>().Select(d => new ActiveDirectoryDomain(d.Name)).ToArray();
    }
}
