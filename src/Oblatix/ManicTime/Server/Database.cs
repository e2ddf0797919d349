using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The server's SQLite database; StorageConfigurationStartupService sets Current at start.
/// </summary>
public class Database
{
    private readonly string _connectionString;

    public Database(string filePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
    }

    public static Database Current { get; set; } = null!;

    /// <summary>
    /// An open connection that also knows SYSDATETIME(), the current local time, which the
    /// server's SQL uses.
    /// </summary>
    public async Task<SqliteConnection> OpenNewConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        connection.CreateFunction("SYSDATETIME", () => DateTime.Now);
        return connection;
    }

    public async Task<T> OpenNewConnectionAsync<T>(Func<SqliteConnection, Task<T>> action)
    {
        await using var connection = await OpenNewConnectionAsync().ConfigureAwait(false);
        return await action(connection).ConfigureAwait(false);
    }
}
