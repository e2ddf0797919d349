/*
 * Decides which users the current user may see, optionally limited to a list of IDs. With
 * multitenancy enabled, only the current user can ever be returned. Otherwise users are loaded
 * from IUserDatabase. They are returned in full when the authorization token grants ViewUsers.
 * Without that grant they are narrowed to the current user plus the team members that
 * TeamMembersChecker reports the current user is authorized to view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Returns all accessible users visible to current user using optional filters.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(
        CancellationToken cancellationToken = default)
        => await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc cref="GetAllUsersVisibleToCurrentUserAsync"/>
    /// <param name="userIdsToCheck">IDs of users which are required to be returned. Null to skip filtering.</param>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
        int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // An empty list means nothing was requested, unlike null, which means no filter, so it
        // returns at once without any lookup.
        if (userIdsToCheck?.Length == 0)
        {
            return Array.Empty<ServerUser>();
        }

        // The result here holds at most the current user: null, or a list containing their ID,
        // returns that one user, and any other list returns none.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? new[] { _userAccessor.User }
                : Array.Empty<ServerUser>();
        }

        // Asking only for oneself skips the database and the permission check, because every later
        // path also keeps the current user visible.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return new[] { _userAccessor.User };
        }

        // Null loads every user; a list loads only the requested IDs.
        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // A token authorized for ViewUsers sees every loaded user, unfiltered.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

        // The current user's ID is added so they stay visible to themselves. For example, team
        // members 4 and 7, current user 2 and requested IDs 2, 5 and 7 return users 2 and 7.
        var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
