/*
 * Looks up or creates users in a batch, checks the licensed user cap, locks an existing user with
 * an encrypted secret, and removes references held by deleted users. Each method reads the user
 * database through a modified copy of the all-users query. Only locking saves a user back to the
 * database.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var profilerScope = Profiler.Task(nameof(UserService) + ".GetOrCreateUsersAsync");
            var res = new List<ServerUser>();
            // Sources are awaited one at a time, so results keep input order and an empty sequence
            // yields an empty array.
            foreach (var userSource in userSources)
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                res.Add(result.ServerUser);
            }
            return res.ToArray();
        }

        public async Task<bool> CanAddNewUserAsync(CancellationToken cancellationToken)
        {
            ApiKeySettings license = _licenseReader.Read();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with
            {
                IncludeArchived = false
            }, cancellationToken).ConfigureAwait(false);
            // Without a license the cap falls back to 1; with a cap of 5 and 5 non-archived users,
            // this returns false.
            return users.Length < (license?.Limits.MaximumUsers ?? 1);
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profilerScope = Profiler.Task(nameof(UserService) + ".LockUserAsync");

            // Any other IUserSource implementation makes this cast throw InvalidCastException.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var priorUsers = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken
            ).ConfigureAwait(false);
            // More than one match for type and key throws here; no match returns null instead of
            // throwing.
            var priorUser = priorUsers.SingleOrDefault();
            if (priorUser == null)
                return null;

            // The secret is encrypted before being stored on the user returned by Lock, and the
            // saved result is what callers receive.
            var lockedUser = priorUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
            var savedUser = await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
            return savedUser;
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var profilerScope = Profiler.Task(nameof(UserService) + ".RemoveAllDeletedUserReferences");
            // The query asks for marked-as-deleted users so the Deleted filter below has
            // candidates to match.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with
            {
                IncludeMarkedAsDeleted = true
            }, cancellationToken).ConfigureAwait(false);
            foreach (var deletedUser in users.Where(candidate => candidate.Deleted))
                await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
