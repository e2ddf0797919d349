/*
 * Looks up server users by the user type and key of an IUserSource, creates them when missing, and
 * works out which operations each user may have performed on them. GetOrCreateUserAsync is the
 * core path: under a lock keyed on type and key it reads the database, then either saves a new
 * user, saves a changed username, or returns the stored user. GetAllAsync runs every source
 * through that path, and GetUsersAllowedOperationsAsync reads settings and license state once
 * before building a set per user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using var profileTask = Profiler.Task(nameof(UserService) + "." + nameof(GetAsync));

		var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

		// SingleOrDefault yields null when no user matches and throws if more than one does.
		var user = users.SingleOrDefault();
		return user;
	}

	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
		CancellationToken cancellationToken)
	{
		using var profileTask = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));

		// The lock is held until the method returns, so the lookup and the save below happen under
		// it for this type and key.
		using var _ = await _getOrCreateUserLock
			.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
			.ConfigureAwait(false);

		// Get or create a user
		var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

		var user = users.SingleOrDefault();
		if (user == null)
		{
			// The check is on the exact type, so a subclass of ManicTimeUser is created rather
			// than rejected.
			if (userSource.GetType() == typeof(ManicTimeUser))
			{
				throw new UserNotFoundException();
			}

			using var createUserTask = Profiler.Task("CreateUser");
			// This is a new, unknown user
			var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
			user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
				userDetails?.Name ?? "", userDetails?.Email);

			// Over the license limit the new user is still saved, but archived.
			if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
			{
				user = user.Archive();
			}

			user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
			// False marks a newly created user; the path below returns true, even after a username
			// update.
			return new GetOrCreateUserResult(user, false);
		}
		else if (user.Username != (userSource.Username ?? ""))
		{
			// Username has changed
			user = await _userDatabase
				.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey, null), cancellationToken)
				.ConfigureAwait(false);
		}

		return new GetOrCreateUserResult(user, true);
	}

	public async Task<ServerUser[]> GetAllAsync(IEnumerable<IUserSource> userSources,
		CancellationToken cancellationToken)
	{
		using var userProfiler = Profiler.Task(nameof(UserService) + "." + nameof(GetAllAsync));

		var result = new List<ServerUser>();
		foreach (var userSource in userSources)
		{
			// Sources are handled one after another, and an exception from any of them ends the
			// whole call.
			var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
			result.Add(user.User);
		}

		return result.ToArray();
	}

	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(
		int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var authenticationType =
			_globalAppSettings.GetSnapshot().AuthenticationType();

		// The license check runs once and is shared by every user's result.
		var isUserCountBelowLicenseLimitAsync =
			await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		var usersOperationBuilder =
			new UsersAllowedOperationsBuilder(
				new UserAllowedOperationsBuilder(authenticationType, currentUserId,
					isUserCountBelowLicenseLimitAsync));

		var usersAllowedOperationsList =
			users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
		return usersAllowedOperationsList;
	}
}
