using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        // Only memberships without an environment qualify a team as primary.
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
