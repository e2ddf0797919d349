/*
 * Deactivates users, refreshes Windows users' names and emails from Active Directory, checks the
 * active user count against a fixed licence limit, and works out which operations a current user
 * may perform on other users. Deactivation clears any pending login, deletes the user's work-time
 * settings and timelines, then soft-deletes the User row. Operation checks consult manager group
 * membership first and fall back to an explicit permission check for each operation.
 */
using System.Collections.Immutable;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq.Expressions;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.LegacyAuth;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Finds the user's account in their own domain and copies its name and email into the User
    /// row; the connection is opened before the directory lookup, so it is held open while the
    /// directory is queried.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await using var connection = await Database.Current.OpenNewConnectionAsync();
        var sql =
            @"UPDATE [User] SET DisplayName = @name, Email = @email WHERE UserId = @userId";

        using var context = new PrincipalContext(ContextType.Domain, user.Domain);
        UserPrincipal userPrincipal;
        try
        {
            // FindByIdentity throws MultipleMatchesException when more than one principal matches,
            // which is reported as WindowsAccountNotUnique instead.
            userPrincipal = UserPrincipal.FindByIdentity(context, user.Username);
        }
        catch (MultipleMatchesException)
        {
            throw new WindowsAccountNotUnique("Windows account not unique.");
        }

        // A null principal means nothing matched; the group check only chooses between the two
        // exception types, whose messages are identical.
        if (userPrincipal == null)
        {
            if (await IsNotPartOfUsersGroup(context, user))
                throw new WindowsAccountNotInAdGroup("Windows account not found.");
            throw new WindowsAccountNotFound("Windows account not found.");
        }

        var name = userPrincipal.Name;
        var email = userPrincipal.EmailAddress;

        await connection.ExecuteAsync(sql, new { userId = user.UserId, name, email });
        // Cancellation is checked only after the UPDATE, so a cancelled call has still written the
        // row.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The only reference removed here is the user's password reset confirmations.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var sql = @"DELETE FROM PasswordResetConfirmation WHERE UserId = @UserId";
        await Database.Current.OpenNewConnectionAsync(connect =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return connect.ExecuteAsync(sql, new { user.UserId });
        });
    }


    /// <summary>
    /// The token is checked inside the connection callback, just before the DELETE runs.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await Database.Current.OpenNewConnectionAsync(connect =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return connect.ExecuteAsync("DELETE FROM UserDateTimeSetting WHERE UserId = @userId",
                new { userId });
        });
    }

    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Deactivation is a soft delete: the User row stays, with Deleted set to 1, after the settings
    /// and timelines are removed.
    /// </summary>
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var manicTimeLogin = await ManicTimeLoginStore.FetchPendingLoginAsync(serverUser);
        if (manicTimeLogin is not null)
            await ManicTimeLoginStore.ClearManicTimeLoginAsync(manicTimeLogin, cancellationToken);

        await Database.Current.OpenNewConnectionAsync(async connect =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var userId = serverUser.UserId;
            // Delete user timelines and wt settings to free up space
            await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken);
            await DeleteUserTimelinesAsync(userId, cancellationToken);

            return await connect.ExecuteAsync("UPDATE [User] SET Deleted = 1 WHERE UserId = @userId", new { userId });
        });

        return await serverUser.RefreshAsync();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var users = await new UserFetchRequest
        {
            UserKeyRegex = RegularString.Any,
            Transform = query =>
                query.Select(x =>
                    new ServerUser(x.Id, x.Sid, x.Split, x.Deleted))
        }
            .SubmitAsync(cancellationToken);
        // Only non-deleted users count, grouped by username so duplicate rows for one name
        // collapse to one.
        var existingUserGroups = users.Where(x => x.Deleted == false).GroupBy(x => x.Username).ToArray();
        var existingUsers = new List<ServerUser>();
        foreach (var group in existingUserGroups)
        {
            var list = group.ToArray();
            // A username with a single Windows row is not counted at all; any other group counts
            // its highest UserId, e.g. rows 4 and 9 for one name count once, as 9.
            if (list.Length == 1)
            {
                var first = list.First();
                if (first.UserType == "Windows")
                    continue;
            }

            var sortedUsers = list.OrderByDescending(x => x.UserId);
            var user = sortedUsers.First();
            existingUsers.Add(user);
        }

        // With the cross-domain setting on, equal usernames from different domains count once;
        // otherwise distinct Sids decide.
        var uniqueUsers = existingUsers.DistinctBy(x =>
            SystemSettingsCache.Current.CombineUsersWithSameUsernameAcrossDomains ? x.Username : x.Sid);
        var userCount = uniqueUsers.Count();
        // The check is strict, so at exactly 500 users this returns false.
        const int limit = 500;
        return userCount < limit;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // users is enumerated once for the capacity and again in the loop, so a lazy sequence is
        // evaluated twice.
        var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>(users.Count());
        foreach (var user in users)
        {
            // Each user costs two permission checks, and each check fetches the manager group
            // memberships again.
            var isAllowedToViewReport =
                await CheckAllowedOperationsAsync(user, currentUserId, ServerUserOperation.View, cancellationToken);
            var isAllowedToEditReport =
                await CheckAllowedOperationsAsync(user, currentUserId, ServerUserOperation.Edit, cancellationToken);
            var operations = new HashSet<ServerUserOperation>();
            if (isAllowedToViewReport)
                operations.Add(ServerUserOperation.View);
            if (isAllowedToEditReport)
                operations.Add(ServerUserOperation.Edit);

            // Users with no permitted operation still get an entry, holding an empty set.
            result[user.UserId] = operations;
        }

        return result;
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        var memberShips = await Permissions.Shared.GetEffectiveManagerGroupMembershipAsync();
        // Memberships are keyed by the manager's user id and compared by username ignoring case,
        // so "Ann" and "ann" match.
        var isManagerOfGroup =
            memberShips.TryGetValue(currentUserId, out var members) && members.Contains(user.Username, StringComparer.OrdinalIgnoreCase);
        // The current user being manager of a group that contains this username grants every operation, so View
        // and Edit are not checked separately in that case.
        if (isManagerOfGroup) return true;
        // Without manager rights, only an explicit grant for this exact operation allows it.
        var isAllowed =
            await Permissions.Shared.CurrentUserIsAllowedExplicitlyAsync(user.UserId, currentUserId,
                serverUserOperation, cancellationToken);

        return isAllowed;
    }
}
