using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Each saved team is published to the TeamSaved observer after it is stored.
/// </summary>
public class TeamDatabase
{
    private readonly DocumentDatabase _documents;
    private readonly IObserver<TeamSaved> _teamSaved;

    public TeamDatabase(DocumentDatabase documents, IObserver<TeamSaved> teamSaved)
    {
        _documents = documents;
        _teamSaved = teamSaved;
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => _documents.GetAllAsync<Team>("teams", cancellationToken);

    public async Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        await _documents.SaveAsync($"teams/{team.Id}", team, cancellationToken).ConfigureAwait(false);
        // Published only after the store completes; a save that throws or is cancelled publishes
        // no TeamSaved.
        _teamSaved.OnNext(new TeamSaved(team));
    }
}
