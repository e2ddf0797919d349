using System.Collections.Immutable;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    /// <summary>
    /// Gets the operations which the user is allowed to perform.
    /// </summary>
    /// <param name="userService">Instance of <see cref="UserService"/>.</param>
    /// <param name="user">The user to check. Null if anonymous.</param>
    /// <param name="currentUserId">ID of the user for self check.</param>
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Wraps the single user for the batch overload. Single throws unless that call returns
        // exactly one entry.
        var users = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        return users.Single().Value;
    }
}
