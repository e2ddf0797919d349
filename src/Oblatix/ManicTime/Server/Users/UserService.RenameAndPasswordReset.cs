/*
 * Renames users whose usernames collide ignoring case, and resets a user's password, token and
 * cookie secret. The rename pass loads every user, groups them by username case-insensitively,
 * keeps one user per group and saves the others under an "_old" suffix. Both reset methods look up
 * a single user by type and key, hash the new password, encrypt the token and cookie secret with
 * TripleDesCipher and save the result. The ordinary reset also requires the supplied reset secret
 * to match the stored one, which is decrypted and then compared in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

/// <inheritdoc />
public partial class UserService : IUserService
{
    /// <inheritdoc />
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        // Users with a null username are skipped, and only groups with more than one member are
        // kept, so "ann" and "Ann" form one group but a lone "bob" does not.
        var duplicateUsernamesDictionary = allUsers.Where(u => u.Username != null)
            .GroupBy(u => u.Username!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray())
            .Where(kvp => kvp.Value.Length > 1);


        foreach (var (username, users) in duplicateUsernamesDictionary)
        {
            // The settings snapshot is read again for each group; under Windows authentication the
            // group's key is looked up as a Windows account.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
            // The user equal to the found Windows account stays active, and the first user in the
            // group is the fallback; SingleOrDefault throws if several users in one group match.
            var activeUser = windowsUser is not null? users.SingleOrDefault(u => windowsUser == u) ?? users[0] : users[0];
            var counter = 0;
            foreach (var user in users.Where(u => u != activeUser))
            {
                // With "ann", "Ann" and "ANN", where "ann" stays active, the others become
                // "Ann_old" and "ANN_old1", because the counter adds no digit on its first use.
                var newUsername = user.Username + "_old" + (counter == 0 ? "" : counter.ToString());
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, null), cancellationToken)
                    .ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                counter = counter + 1;
            }
        }
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync");
        // Empty strings count as missing, so each of the four values must have content or an
        // ArgumentException is thrown.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users =
            await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);
        // No match gives null and the method returns null; more than one match makes
        // SingleOrDefault throw.
        var user = users.SingleOrDefault();
        // Returns null for an unknown user, for a user without a stored reset secret, or when the
        // decrypted stored secret differs from the supplied one.
        if (user?.PasswordResetSecret is null || !ResetSecretMatches(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
            return null;

        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var updatedUser = user.ResetPassword(hashedPassword, token, cookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
   }

    /// <inheritdoc />
    public async Task<ServerUser?> ResetPasswordHardAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync");
        if (string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users =
            await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // Unlike ResetPasswordAsync, no reset secret is checked, so an existing user is enough for
        // the reset.
        if (user == null)
            return null;
        
        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var updatedUser = user.ResetPasswordHard(hashedPassword, token, cookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both secrets are UTF-8 encoded and compared with FixedTimeEquals, which returns false when
    /// the byte lengths differ.
    /// </summary>
    private static bool ResetSecretMatches(string? stored, string supplied) =>
        stored is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(supplied));
}
