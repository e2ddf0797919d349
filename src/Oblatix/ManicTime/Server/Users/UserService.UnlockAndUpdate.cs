/*
 * Updates stored users: unlocking a locked user, setting a primary team, recording a mail error,
 * and refreshing names from Active Directory. The first three load one user from _userDatabase,
 * get an updated user back from a method on it, save that, and for unlock and team return the
 * saved result. Unlocking checks the decrypted stored lock secret in constant time before storing
 * a hashed password and an encrypted token and cookie secret.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	/// <summary>
	/// Unlock a locked user with the supplied credentials.
	/// </summary>
	/// <exception cref="ArgumentException"></exception>
	public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UnlockUserAsync");
		// The direct cast throws InvalidCastException for any other IUserSource, before the
		// argument check below can run.
		var userSource = (ManicTimeUser)user;
		if (string.IsNullOrEmpty(userSource.LockSecret) || string.IsNullOrEmpty(userSource.Password) || string.IsNullOrEmpty(userSource.Token) || string.IsNullOrEmpty(userSource.CookieSecret))
			throw new ArgumentException("UnlockUser arguments are missing.");

		// Don't use cancellation token, because it could have been
		// disposed because of a client request abortion, and we
		// really want to be able to log the user in.
		var found = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
		// A missing user, a user without a lock secret and a wrong secret all return null, so the
		// caller cannot tell these cases apart.
		if (found == null || found.LockSecret == null || !LockSecretMatches(TripleDesCipher.Decrypt(found.LockSecret), userSource.LockSecret))
			return null;

		// The password is one-way hashed, while the token and cookie secret go through the same
		// cipher whose Decrypt reads the lock secret.
		var hashedPassword = _passwordHasher.HashPassword(userSource.Password);
		var token = TripleDesCipher.Encrypt(userSource.Token);
		var cookieSecret = TripleDesCipher.Encrypt(userSource.CookieSecret);

		var unlocked = found.Unlock(hashedPassword, token, cookieSecret);
		return await _userDatabase.SaveAsync(unlocked, CancellationToken.None).ConfigureAwait(false);
	}

	/// <summary>
	/// FixedTimeEquals compares the UTF-16 bytes of both strings, so strings of different lengths
	/// give false, and its timing does not depend on where equal-length strings differ.
	/// </summary>
	private static bool LockSecretMatches(string expected, string actual)
	{
		if (expected == null || actual == null)
			return false;
		return CryptographicOperations.FixedTimeEquals(
			MemoryMarshal.AsBytes(expected.AsSpan()),
			MemoryMarshal.AsBytes(actual.AsSpan()));
	}

	public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");
		// SingleOrDefault throws if the query matches more than one user.
		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (user == null)
			return null;

		user = user.SetPrimaryTeamId(primaryTeamId);
		return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.SetMailErrorAsync");
		// Unlike SetPrimaryTeamAsync, a missing user throws here instead of returning null.
		var found = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (found == null)
			throw new ArgumentException($"User with id {userId} could not be found.");

		if (found.UserType != "ManicTime")
			throw new InvalidOperationException("Invalid user type");
		// A user whose lock secret is null or empty cannot take a mail error.
		if (string.IsNullOrEmpty(found.LockSecret))
			throw new InvalidOperationException("Invalid user active status.");

		found = found.SetMailError(mailError);
		await _userDatabase.SaveAsync(found, cancellationToken).ConfigureAwait(false);
	}

	public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
		// Users are updated one after another, and an exception stops the rest of the list.
		foreach (var user in users)
			await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
	}
}
