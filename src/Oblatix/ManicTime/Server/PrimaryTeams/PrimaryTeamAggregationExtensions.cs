using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        // Users without a primary team, or whose team id is missing from the dictionary, are
        // dropped.
        return source.GroupByPrimaryTeam(a => getUser(a) is { PrimaryTeamId: not null } user ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value) : null);
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam)
    {
        // Items mapped to a null team are excluded rather than grouped under a null key.
        return source.Select(a => new
            {
                Item = a,
                Team = getPrimaryTeam(a),
            })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
