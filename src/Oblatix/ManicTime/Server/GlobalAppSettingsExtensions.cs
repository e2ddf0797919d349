using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The client settings value of the Global scope; missing settings read as empty ones.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Snapshot and updater read and write the same key.
    /// </summary>
    private const string ClientSettingsKey = "ClientSettings";

    /// <summary>
    /// Never returns null; a missing value reads as an empty DTO.
    /// </summary>
    public static ClientSettingsValueDto GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ClientSettingsValueDto>(ClientSettingsKey) ?? new ClientSettingsValueDto(null);

    public static ClientSettingsValueDto GetClientSettings(this GlobalAppSettingsUpdater updater) =>
        updater.Get<ClientSettingsValueDto>(ClientSettingsKey) ?? new ClientSettingsValueDto(null);

    public static void SetClientSettings(this GlobalAppSettingsUpdater updater, ClientSettingsValueDto clientSettings) =>
        updater.Set(ClientSettingsKey, clientSettings);
}
