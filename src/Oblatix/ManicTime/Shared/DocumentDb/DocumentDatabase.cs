using Dapper;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// JSON documents kept by path in the Documents table of the server's database.
/// </summary>
public class DocumentDatabase
{
    public async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        // Each call opens its own connection and disposes it at the end.
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        var json = await connection.QuerySingleOrDefaultAsync<string>(
            new CommandDefinition("SELECT Json FROM Documents WHERE Path = @path", new { path }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A missing path gives default, which is null for reference types.
        return json == null ? default : JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// The documents whose path is the given one or lies below it, in path order.
    /// </summary>
    public async Task<T[]> GetAllAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        var json = await connection.QueryAsync<string>(
            new CommandDefinition("SELECT Json FROM Documents WHERE Path = @path OR Path LIKE @prefix ORDER BY Path", new { path, prefix = path + "/%" }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return json.Select(j => JsonConvert.DeserializeObject<T>(j)!).ToArray();
    }

    public async Task SaveAsync<T>(string path, T document, CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        // This is an upsert: saving to an existing path replaces its Json and time. It relies on
        // Path being the primary key.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Documents (Path, Json, UpdatedUtcTime) VALUES (@path, @json, @now) ON CONFLICT (Path) DO UPDATE SET Json = excluded.Json, UpdatedUtcTime = excluded.UpdatedUtcTime",
            new { path, json = JsonConvert.SerializeObject(document), now = DateTime.UtcNow }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the document at the path and those below it.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        // Removes the document at this path and every document below it, matching in the same way
        // as GetAllAsync.
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Documents WHERE Path = @path OR Path LIKE @prefix", new { path, prefix = path + "/%" }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string path, DocumentQuery query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        // Dapper buffers every row before the first one is yielded. The connection stays open
        // until the enumeration ends.
        var rows = await connection.QueryAsync<DocumentMetadata>(new CommandDefinition(
            "SELECT Path, UpdatedUtcTime FROM Documents WHERE Path = @path OR Path LIKE @prefix ORDER BY Path", new { path, prefix = path + "/%" }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        foreach (var row in rows)
            yield return row;
    }
}

/// <summary>
/// Filled by column name from Path and UpdatedUtcTime.
/// </summary>
public class DocumentMetadata
{
    public string Path { get; set; } = "";

    public DateTime UpdatedUtcTime { get; set; }
}

/// <summary>
/// Which documents a query takes; All is every document under the path.
/// </summary>
public sealed class DocumentQuery
{
    public static readonly DocumentQuery All = new();
}
