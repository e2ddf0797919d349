using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LegacyAuth;

public record ManicTimeLogin(int UserId);

/// <summary>
/// The pending login of a user, kept as a document under the user's id.
/// </summary>
public static class ManicTimeLoginStore
{
    public static Task<ManicTimeLogin?> FetchPendingLoginAsync(ServerUser user) =>
        new DocumentDatabase().GetAsync<ManicTimeLogin>($"pendingLogins/{user.UserId}", CancellationToken.None);

    public static Task ClearManicTimeLoginAsync(ManicTimeLogin login, CancellationToken cancellationToken) =>
        new DocumentDatabase().DeleteAsync($"pendingLogins/{login.UserId}", cancellationToken);
}
