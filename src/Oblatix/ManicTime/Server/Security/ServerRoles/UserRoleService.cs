using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A user's roles: the stored role and the names of the server roles that list the user.
/// </summary>
public class UserRoleService
{
    private readonly ServerRole[] _serverRoles;

    public UserRoleService(ServerRole[] serverRoles)
    {
        _serverRoles = serverRoles;
    }

    public bool IsAdmin(ServerUser user) => HasRole(user, UserRole.Admin);

    public bool IsPowerUser(ServerUser user) => HasRole(user, UserRole.PowerUser);

    private bool HasRole(ServerUser user, string role) =>
        user.Role == role || _serverRoles.Any(r => r.Name == role && r.UserIds.Contains(user.UserId));
}
