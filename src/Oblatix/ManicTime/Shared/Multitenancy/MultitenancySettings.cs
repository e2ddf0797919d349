using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MultitenancySettings(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This reads a fresh snapshot on each access, so a committed Global scope change shows on the
    /// next read.
    /// </summary>
    public bool Enabled => _globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
