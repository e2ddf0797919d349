namespace Oblatix.ManicTime.Shared;

public enum HostEnvironmentType
{
    Console,
    WindowsService
}

/// <summary>
/// How the server is hosted; the start sets it when it runs as a Windows service.
/// </summary>
public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Console;
}
