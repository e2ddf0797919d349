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
    /// <summary>
    /// Any other value makes StartAsync throw before a file is touched.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "SQLite";

    /// <summary>
    /// Runs in order on every start. IF NOT EXISTS makes this repeatable, but existing tables keep
    /// their columns as they are.
    /// </summary>
    internal static readonly List<string> Schema =
    [
        "CREATE TABLE IF NOT EXISTS Documents (Path TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS [User] (UserId INTEGER PRIMARY KEY AUTOINCREMENT, UserType TEXT NOT NULL, UserKey TEXT NOT NULL, Username TEXT NOT NULL, " +
        "DisplayName TEXT NOT NULL DEFAULT '', Email TEXT, Role TEXT NOT NULL DEFAULT 'User', FirstName TEXT, LastName TEXT, Company TEXT, Department TEXT, " +
        "BusinessUnit TEXT, Notes TEXT, JobTitle TEXT, Phone TEXT, MobilePhone TEXT, Password TEXT, Token TEXT, CookieSecret TEXT, LockSecret TEXT, " +
        "PasswordResetSecret TEXT, PasswordResetDate TEXT, SecurityStamp TEXT, MailError TEXT, MailErrorAt TEXT, PrimaryTeamId INTEGER, " +
        "Archived INTEGER NOT NULL DEFAULT 0, Deleted INTEGER NOT NULL DEFAULT 0)",
        "CREATE TABLE IF NOT EXISTS PasswordResetConfirmation (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL, Secret TEXT, ExpiresAt TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS UserDateTimeSetting (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL, Name TEXT, Value TEXT)",
        // A new install gets one administrator of the built-in user type, so that it can be signed in to.
        "INSERT INTO [User] (UserType, UserKey, Username, DisplayName, Role) SELECT 'ManicTime', 'admin', 'admin', 'admin', 'Admin' WHERE NOT EXISTS (SELECT 1 FROM [User])",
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
        // This is set before the schema runs. Anything that uses Database.Current, such as
        // DocumentDatabase, needs this service to have started first.
        Database.Current = new Database(filePath);
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        // There is no transaction, so a failing statement leaves the earlier ones applied.
        foreach (var statement in Schema)
            await connection.ExecuteAsync(new CommandDefinition(statement, cancellationToken: cancellationToken)).ConfigureAwait(false);

        ApplicationLog.WriteInfo($"Storage: {DefaultProviderName} at {filePath}");
        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
