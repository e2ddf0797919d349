using Dapper;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Plugins;

/// <summary>
/// Opens the server's database in the data folder with the default provider, SQLite, and creates
/// the tables that are missing.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    public static string DefaultProviderName { get; set; } = "SQLite";

    internal static readonly List<string> Schema =
    [
        "CREATE TABLE IF NOT EXISTS Documents (Path TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL)",
    ];

    private readonly GlobalAppSettings _appSettings;

    public StorageConfigurationStartupService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "SQLite")
            throw new NotSupportedException($"Storage provider {DefaultProviderName} is not supported.");

        var filePath = Path.Combine(_appSettings.GetSnapshot().DataDir(), "Server.db");
        Database.Current = new Database(filePath);
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        foreach (var statement in Schema)
            await connection.ExecuteAsync(new CommandDefinition(statement, cancellationToken: cancellationToken)).ConfigureAwait(false);

        ApplicationLog.WriteInfo($"Storage: {DefaultProviderName} at {filePath}");
        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
