using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(string Id, string Name, int[] UserIds);

public class ServerRoleDatabase
{
    private readonly DocumentDatabase _documents;

    public ServerRoleDatabase(DocumentDatabase documents)
    {
        _documents = documents;
    }

    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken) => _documents.GetAllAsync<ServerRole>("serverRoles", cancellationToken);

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // Only roles that contain the user are rewritten, with every occurrence of the id removed.
        // Each role is saved separately; if one save fails, roles saved before it stay changed.
        foreach (var role in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.UserIds.Contains(userId)))
            await _documents.SaveAsync($"serverRoles/{role.Id}", role with { UserIds = role.UserIds.Where(id => id != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
