/*
 * Removes a server user and the data tied to them, ending with the user record itself. Timelines,
 * server roles, leave, notifications and annual leave entries are deleted inside a user context
 * scope built for that user. When multitenancy is enabled, tenant-wide leave types, tag
 * combination lists and assignments are also deleted inside that scope. Team memberships, custom
 * work time settings, screenshots, per-user app settings and email report data are then cleared
 * outside it. Without multitenancy, only assignments scoped to this user are removed.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using AnnualLeave = Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.AnnualLeave;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteUserAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The profiling span covers the whole method, since the using declaration lasts until the
        // method ends.
        using var _ = Profiler.Task("UserService.RemoveAllUserReferences");

        // Calls inside this block run under this user's context with a user settings scope and no
        // authorization token set.
        using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {                        
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // All annual leave entries are loaded, then filtered in memory down to this user's.
            var leave = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(f => f.UserId == user.UserId).ToArray();
            foreach (var annualLeave in leave)
            {
                // Each deletion is passed CancellationToken.None, so the caller's token does not
                // stop it.
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // With multitenancy on, these calls delete every item of these kinds for the tenant,
            // not just this user's.
            if(_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                
                var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                using (assignmentUpdater)
                {
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user are rewritten, and other teams are not saved.
            if (team.Members.Any(m => m.UserId == user.UserId))
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }

        // remove custom work time settings
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        using (var appSettings = await _globalAppSettings
            .GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken)
            .ConfigureAwait(false))
        {
            // Every root key in the user's settings scope is deleted on the updater, but nothing
            // is written until the commit below.
            foreach (var rootKey in appSettings.GetAllRootKeys())
            {
                appSettings.Delete(rootKey);
            }

            // Runs on the same updater, so its changes are committed together with the key
            // deletions.
            EmailReportGlobalAppSettingsExtensions.CollectUserEmailReportGarbage(appSettings, user.UserId, _logger, _timeProvider);

            await appSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if(!_multitenancySettings.Enabled)
        {
            using var assignmentUpdater = await _assignmentUpdaterFactory
                .CreateAsync(cancellationToken).ConfigureAwait(false)
                ;

            // The scope Id is matched against the user id's string form; for example, user 42
            // matches Id "42".
            assignmentUpdater.DeleteRange(a => a.Scope.Type == AssignmentScopeType.User && a.Scope.Id == user.UserId.ToString());
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Runs only after every step above has finished, so an exception earlier leaves the user
        // record in place.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
