using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team while it can be one for the user, else sets the lowest-id team that
/// can, else none.
/// </summary>
public class PrimaryTeamUpdater
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly UserService _userService;

    public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _userService = userService;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // Sorted by id so the fallback below picks the lowest-id eligible team.
        var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(t => t.Id).ToArray();
        foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            // A user with no primary team (null id) matches nothing here.
            var current = teams.FirstOrDefault(t => t.Id == user.PrimaryTeamId);
            // Example: the user's team 5 can no longer be primary and teams 2 and 7 can, so team 2
            // is picked.
            var primary = current != null && current.CanBePrimaryTeamForUser(user.UserId)
                ? current
                : teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId));
            // Saves only on change; when no team qualifies, the primary team is cleared to null.
            if (primary?.Id != user.PrimaryTeamId)
                await _userService.SetPrimaryTeamAsync(user.UserId, primary?.Id, cancellationToken).ConfigureAwait(false);
        }
    }
}
