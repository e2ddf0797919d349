namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, string? EnvironmentId = null, bool IsManager = false);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Gives a new team without every member of that id, duplicates included; an unknown id leaves
    /// the members as they were.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);
