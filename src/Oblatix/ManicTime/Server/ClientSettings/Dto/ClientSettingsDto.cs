using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The client settings, kept as one value of the Global settings scope. Global is the serialized
/// DynamicSettings text of the settings that every client gets.
/// </summary>
public record ClientSettingsValueDto(string? Global)
{
    /// <summary>
    /// Null when there are no global client settings.
    /// </summary>
    public ClientSettingsDto? DeserializeGlobal() =>
        string.IsNullOrEmpty(Global) ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global);
}

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
