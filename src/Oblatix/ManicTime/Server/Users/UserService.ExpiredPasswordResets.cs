/*
 * Loads every user, picks those holding a reset secret that is undated or over a day old, and
 * saves each back one at a time after RemoveResetPassword.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var profile = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

            // The filter is lazy, so the clock is read once per user while the loop runs.
            var withExpiredPasswordReset = users.Where(a =>
            {
                if (a.PasswordResetSecret == null) return false;
                // An undated secret counts as expired.
                if (a.PasswordResetDate == null) return true;
                var now = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
                var passDif = now.Subtract(a.PasswordResetDate.Value);
                // The age must be strictly more than one day: 25 hours gives 1.04 and expires, but
                // exactly 24 hours does not.
                return passDif.TotalDays > 1;
            });

            foreach (var serverUser in withExpiredPasswordReset)
            {
                await _userDatabase.SaveAsync(serverUser.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
