using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The tracker settings file that the setup page hands out; `_override` tells the tracker whether
/// it may change them.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}

public static class DeploymentSettingsExtensions
{
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>("DeploymentContent");
}
