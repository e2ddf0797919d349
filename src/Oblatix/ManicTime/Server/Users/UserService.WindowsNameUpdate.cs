/*
 * Refreshes a stored user's username, display name and email from Windows, but only when the
 * server uses Windows authentication. The user key is treated as a security ID and resolved
 * through the Windows user finder. Details are then fetched with a 30-second limit, and the user
 * is saved only if something differs.
 */
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using (Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}"))
        {
            // Any other authentication type skips the lookup entirely; a key that maps to no
            // account also gives null.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

            if (windowsUser != null)
            {
                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

                // The username is compared unconditionally, but name and email count only when the
                // details supply them. Missing details therefore never blank out stored values.
                // For example, details with a null name and an unchanged email save only if the
                // username changed.
                if ((userDetails?.Name != null && user.DisplayName != userDetails.Name) ||
                    (user.Username != windowsUser.Username) ||
                    (userDetails?.Email != null && user.Email != userDetails.Email))
                {
                    await _userDatabase.SaveAsync(
                        user.Update(
                            username: windowsUser.Username,
                            displayName: userDetails?.Name ?? user.DisplayName,
                            userKey: user.UserKey,
                            email: userDetails?.Email ?? user.Email),
                        cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
