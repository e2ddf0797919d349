using System.Text.RegularExpressions;
using Dapper;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser?> GetAsync(int userId, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<UserDatabaseData?> GetAsync(string username, AccountType accountType, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllAsync(AccountType? accountType = null, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task<UserDatabaseData> WriteUserAsync(UserDatabaseData user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task DeleteAsync(IUserSource user, string roleName, CancellationToken cancellationToken);

    Task<bool> IsUserInactiveOrNonExistentAsync(string username, string role, AccountType accountType, CancellationToken cancellationToken);

    Task<bool> IsUsernameOccupiedByLockedBuiltinUserAsync(string username, CancellationToken cancellationToken);
}

/// <summary>
/// Which users a read takes. All: every user not marked as deleted, archived ones included.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    /// <summary>
    /// True by default, so archived users are read unless a query turns this off.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    /// <summary>
    /// Null means no filter by id.
    /// </summary>
    public int[]? UserIds { get; init; }
    /// <summary>
    /// Filters only together with UserKey; a UserKey without a UserType filters nothing.
    /// </summary>
    public string? UserType { get; init; }
    public string? UserKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
}

/// <summary>
/// The users in the [User] table of the server's database.
/// </summary>
public class UserDatabase : IUserDatabase
{
    /// <summary>
    /// Every stored column except UserId. The same list builds the INSERT and the UPDATE, and each
    /// name must match a UserDatabaseData property, so a new column goes in both places.
    /// </summary>
    private static readonly string[] Columns =
    [
        "UserType", "UserKey", "Username", "DisplayName", "Email", "Role", "FirstName", "LastName", "Company", "Department",
        "BusinessUnit", "Notes", "JobTitle", "Phone", "MobilePhone", "Password", "Token", "CookieSecret", "LockSecret",
        "PasswordResetSecret", "PasswordResetDate", "SecurityStamp", "MailError", "MailErrorAt", "PrimaryTeamId", "Archived", "Deleted"
    ];

    /// <summary>
    /// Unlike the other reads, this one includes users marked as deleted.
    /// </summary>
    public async Task<ServerUser?> GetAsync(int userId, CancellationToken cancellationToken) =>
        (await GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true, UserIds = [userId] }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        // 1 = 1 lets every filter below begin with AND.
        var sql = "SELECT * FROM [User] WHERE 1 = 1";
        if (!query.IncludeMarkedAsDeleted)
            sql += " AND Deleted = 0";
        if (!query.IncludeArchived)
            sql += " AND Archived = 0";
        // Dapper expands IN @UserIds into one parameter per id.
        if (query.UserIds != null)
            sql += " AND UserId IN @UserIds";
        if (query.UserType != null)
            sql += " AND UserType = @UserType AND UserKey = @UserKey";
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        // The query record itself is the parameter object, so its property names must match the @
        // names. Rows come back in id order.
        var users = await connection.QueryAsync<ServerUser>(new CommandDefinition(sql + " ORDER BY UserId", query, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return users.ToArray();
    }

    /// <summary>
    /// The user of that account type whose username matches, ignoring case; built-in users' usernames
    /// are their emails.
    /// </summary>
    public async Task<UserDatabaseData?> GetAsync(string username, AccountType accountType, CancellationToken cancellationToken)
    {
        // Reads every non-deleted user of the type and matches in memory, ignoring case; if two
        // usernames differ only in case, the lower UserId wins.
        var user = (await GetAllAsync(accountType, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        // Returned as a User copy, not as the ServerUser read.
        return user == null ? null : User.FromUserDatabaseData(user);
    }

    /// <summary>
    /// The account type is filtered after the read, so every non-deleted user is loaded on each
    /// call.
    /// </summary>
    public async Task<ServerUser[]> GetAllAsync(AccountType? accountType = null, CancellationToken cancellationToken = default) =>
        (await GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
        .Where(u => accountType == null || u.AccessMethod == accountType).ToArray();

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// Gives the row as read back, not the object passed in.
    /// </summary>
    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        ServerUser.FromUserDatabaseData(await WriteUserAsync(user, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Inserts a user without an id, updates the row of a user with one, and gives the row as stored.
    /// </summary>
    public async Task<UserDatabaseData> WriteUserAsync(UserDatabaseData user, CancellationToken cancellationToken)
    {
        var userId = user.UserId;
        await using (var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false))
        {
            if (userId == 0)
            {
                // last_insert_rowid() is SQLite's id of the row just inserted on this connection,
                // so the INSERT and the SELECT must share it.
                var sql = $"INSERT INTO [User] ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c))}); SELECT last_insert_rowid()";
                // SQLite gives the id as a 64-bit integer; UserId holds it as an int.
                userId = (int)await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, user, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
            else
            {
                // Writes every column, so a property left unset on the passed object overwrites
                // the stored value with its default.
                var sql = $"UPDATE [User] SET {string.Join(", ", Columns.Select(c => c + " = @" + c))} WHERE UserId = @UserId";
                await connection.ExecuteAsync(new CommandDefinition(sql, user, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
        }
        // Read back after the connection is closed. Deleted rows are included, so a row just
        // written is found.
        return (await GetAsync(userId, cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Removes the row itself, unlike ServerUser.Delete, which only marks it.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken) =>
        ExecuteAsync("DELETE FROM [User] WHERE UserId = @userId", new { userId }, cancellationToken);

    /// <summary>
    /// A user with any other role is left in place.
    /// </summary>
    public Task DeleteAsync(IUserSource user, string roleName, CancellationToken cancellationToken) =>
        ExecuteAsync("DELETE FROM [User] WHERE UserType = @UserType AND UserKey = @UserKey AND Role = @roleName",
            new { user.UserType, user.UserKey, roleName }, cancellationToken);

    /// <summary>
    /// True when no user of that account type has the username, or that user is archived. The role
    /// does not decide.
    /// </summary>
    public async Task<bool> IsUserInactiveOrNonExistentAsync(string username, string role, AccountType accountType, CancellationToken cancellationToken) =>
        !(await GetAllAsync(accountType, cancellationToken).ConfigureAwait(false))
            .Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && !u.Archived);

    /// <summary>
    /// Locked means a non-null LockSecret, as ServerUser.Lock sets. The match ignores case, and
    /// deleted users do not count.
    /// </summary>
    public async Task<bool> IsUsernameOccupiedByLockedBuiltinUserAsync(string username, CancellationToken cancellationToken) =>
        (await GetAllAsync(AccountType.Builtin, cancellationToken).ConfigureAwait(false))
            .Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && u.LockSecret != null);

    /// <summary>
    /// A new connection for each statement; nothing is shared between calls.
    /// </summary>
    private static async Task ExecuteAsync(string sql, object param, CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync().ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}

/// <summary>
/// A pattern that user keys must match.
/// </summary>
public record RegularString(string Pattern)
{
    /// <summary>
    /// Matches every key, the empty one included.
    /// </summary>
    public static readonly RegularString Any = new(".*");

    /// <summary>
    /// Unanchored: the pattern matches wherever it occurs in the value unless it uses ^ and $.
    /// </summary>
    public bool IsMatch(string value) => Regex.IsMatch(value, Pattern);
}

/// <summary>
/// One stored user as a fetch sees it: id, key (the SID of a Windows user), type and username, and the
/// deleted mark.
/// </summary>
public record UserFetchRow(int Id, string Sid, (string UserType, string Username) Split, bool Deleted);

/// <summary>
/// Reads every stored user, deleted ones included, whose key matches, and shapes them with Transform.
/// </summary>
public class UserFetchRequest
{
    public RegularString UserKeyRegex { get; init; } = RegularString.Any;

    /// <summary>
    /// The default gives bare users with only id, key, type, username and Deleted filled.
    /// </summary>
    public Func<IEnumerable<UserFetchRow>, IEnumerable<ServerUser>> Transform { get; init; } = rows => rows.Select(r => new ServerUser(r.Id, r.Sid, r.Split, r.Deleted));

    public async Task<ServerUser[]> SubmitAsync(CancellationToken cancellationToken)
    {
        // Deleted users are included, and archived ones too, since All includes them.
        var users = await new UserDatabase().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
        // The key pattern is applied in memory after every user is read.
        return Transform(users.Where(u => UserKeyRegex.IsMatch(u.UserKey))
            .Select(u => new UserFetchRow(u.UserId, u.UserKey, (u.UserType, u.Username), u.Deleted))).ToArray();
    }
}
