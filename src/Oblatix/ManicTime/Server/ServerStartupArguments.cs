namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start's arguments: --settings PATH names the settings file, --json selects JSON console
/// lines.
/// </summary>
public class ServerStartupArguments
{
    public string SettingsPath { get; init; } = Path.Combine(AppContext.BaseDirectory, "ServerSettings.json");

    public bool Json { get; init; }

    public static ServerStartupArguments Parse(string[] args)
    {
        var settingsIndex = Array.IndexOf(args, "--settings");
        return new ServerStartupArguments
        {
            SettingsPath = settingsIndex >= 0 && settingsIndex + 1 < args.Length ? args[settingsIndex + 1] : new ServerStartupArguments().SettingsPath,
            Json = args.Contains("--json")
        };
    }
}
