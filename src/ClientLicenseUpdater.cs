/*
 * Saves a license key into the global client settings. Online keys are first checked with the
 * license data provider, and the save is refused when that check returns null. The settings
 * updater is used as a read, modify and commit unit: the client settings are read, only the
 * Licensing entry of the Global dynamic settings is replaced, the settings are written back, and
 * then the change is committed. ServiceRegistrationModule registers this updater and
 * LicenseProvider2 as single instances in the Autofac container.
 */
using System;
using Autofac;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using JetBrains.Annotations;

internal class ClientLicenseUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseDataProvider _licenseDataProvider;

    public ClientLicenseUpdater(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        _globalAppSettings = globalAppSettings;
        _licenseDataProvider = licenseDataProvider;
    }

    public async Task UpdateLicenseAsync(LicenseKey key, CancellationToken cancellationToken = default)
    {
        // Only online keys go through TryUpdateFrom; other key types are stored without this
        // check.
        if (key.KeyType == LicenseKeyType.Online)
        {
            var invalidatedLicense = _licenseDataProvider.TryUpdateFrom(key.FirstPart, key.SecondPart);
            if (invalidatedLicense == null)
            {
                // Throwing here happens before any settings updater is opened, so a rejected
                // online key leaves stored settings untouched.
                throw new InvalidOperationException(LocalizedText.GetString(33742));
            }
        }

        var licenseDto = new ClientSettingsLicensingDto { License = key.FormatKey() };

        // The updater is disposed when the method exits, including when a later step or
        // CommitAsync throws.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var clientSettings = updater.GetClientSettings();
        // The with expression copies the settings record and changes only Global, which is rebuilt
        // from the existing Global value with only the Licensing entry passed to Update.
        updater.SetClientSettings(
            clientSettings with
            {
                Global = new DynamicSettings(clientSettings.Global)
                    .Update(nameof(ClientSettingsDto.Licensing), licenseDto)
                    .Serialize()
            });

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

[UsedImplicitly]
public class ServiceRegistrationModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        builder.RegisterType<LicenseProvider2>().SingleInstance();
        builder.RegisterType<ClientLicenseUpdater>().SingleInstance();
    }
}
