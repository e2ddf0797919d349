using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

/// <summary>
/// Team managers are granted ViewUsers over the other members of the teams they manage.
/// </summary>
public class TeamMembersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly TeamDatabase _teamDatabase;

    public TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
    {
        _userAccessor = userAccessor;
        _teamDatabase = teamDatabase;
    }

    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        // Only ViewUsers is granted through team management; any other operation yields an empty
        // array.
        if (operation != Operation.ViewUsers)
            return [];
        var currentUserId = _userAccessor.User.UserId;
        // Example: user 3 manages {3,4,5} and {3,5}, and is a plain member of {3,6}; the result is
        // members 4 and 5.
        return (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.Members.Any(m => m.UserId == currentUserId && m.IsManager))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != currentUserId)
            .DistinctBy(m => m.UserId)
            .ToArray();
    }
}
