/*
 * Marks a user deleted, strips a user's custom work times from app settings, deletes timelines a
 * user owns, and stores a password reset request. Deletion looks the user up by id, saves the
 * deleted record, then clears references using the record the save returned. The password reset
 * needs both a reset secret and a date, and skips users that are missing or locked.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task Delete(int userId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.Delete"))
		{
			var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			var existingUser = existingUsers.SingleOrDefault();
			// A missing or already deleted user is skipped, so repeating the call changes nothing.
			if (existingUser != null && !existingUser.Deleted)
			{
				existingUser = await _userDatabase.SaveAsync(existingUser.Delete(), cancellationToken).ConfigureAwait(false);
				// References are cleared using the record returned by SaveAsync, not the one that
				// was loaded.
				await RemoveAllUserReferencesAsync(existingUser, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	public async Task RemoveUserSettings(int userId, CancellationToken cancellationToken)
	{
		IGlobalAppSettingsSnapshot globalAppSettings = _globalAppSettings.GetSnapshot();

		// OpenIdConnect together with multitenancy takes the plain updater; any other combination
		// takes the global-scope updater.
		IGlobalAppSettingsUpdater settingUpdater =
			globalAppSettings.AuthenticationType() == "OpenIdConnect" && globalAppSettings.MultitenancyEnabled()
				? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
		using (settingUpdater)
		{
			var customWorkTimes = settingUpdater.GetWorkTimeCustomWorkTime();
			var toRemove = customWorkTimes.Where(x => x.UserId == userId).ToArray();
			// Commits only when entries were removed, so a user with no custom work times causes
			// no write.
			if (toRemove.Any())
			{
				customWorkTimes.RemoveRange(toRemove);
				settingUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
				await settingUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
	{
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		// Matching timelines are deleted one after another, each tagged with the reason
		// "DeleteUser".
		foreach (var timeline in timelines.Where(x => x.Owner.UserId == userId))
		{
			await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.ForgetPasswordAsync"))
		{
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
			{
				throw new ArgumentException("ForgetPassword arguments are missing.");
			}

			var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var serverUser = serverUsers.SingleOrDefault();

			// SingleOrDefault throws if more than one user matches; a missing user or one with a
			// lock secret yields null.
			if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
			{
				return null;
			}

			// The reset secret is encrypted before storing, and the check above guarantees the
			// date has a value.
			var modified = serverUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate!.Value);
			modified = await _userDatabase.SaveAsync(modified, cancellationToken).ConfigureAwait(false);
			return modified;
		}
	}
}
