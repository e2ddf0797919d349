using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;

// The thin document stores and helpers that UserService and the visible-users check call.

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    public record ServerRole(string Id, string Name, int[] UserIds);

    public class ServerRoleDatabase(DocumentDatabase documents)
    {
        public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken) => documents.GetAllAsync<ServerRole>("serverRoles", cancellationToken);

        public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
        {
            foreach (var role in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.UserIds.Contains(userId)))
                await documents.SaveAsync($"serverRoles/{role.Id}", role with { UserIds = role.UserIds.Where(id => id != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A user's roles: the stored role and the names of the server roles that list the user.
    /// </summary>
    public class UserRoleService(ServerRole[] serverRoles)
    {
        public bool IsAdmin(ServerUser user) => HasRole(user, UserRole.Admin);

        public bool IsPowerUser(ServerUser user) => HasRole(user, UserRole.PowerUser);

        private bool HasRole(ServerUser user, string role) =>
            user.Role == role || serverRoles.Any(r => r.Name == role && r.UserIds.Contains(user.UserId));
    }
}

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// Work for one user in a child scope of the container whose IUserAccessor and
    /// IAuthorizationTokenAccessor give that user and token.
    /// </summary>
    public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);

    public interface IUserAccessor
    {
        ServerUser User { get; }
    }

    public interface IUserContextScopeFactory
    {
        UserContextScope Create(UserContext userContext);
    }

    public sealed class UserContextScope(ILifetimeScope scope) : IDisposable
    {
        public IServiceProvider ServiceProvider { get; } = new AutofacServiceProvider(scope);

        public void Dispose() => scope.Dispose();
    }

    public class UserContextScopeFactory(ILifetimeScope lifetimeScope) : IUserContextScopeFactory
    {
        public UserContextScope Create(UserContext userContext)
        {
            var scope = lifetimeScope.BeginLifetimeScope(builder => builder.RegisterInstance(userContext));
            scope.Resolve<UserAccessor>().User = userContext.User;
            scope.Resolve<AuthorizationTokenAccessor>().Token = userContext.Token;
            return new UserContextScope(scope);
        }
    }
}

namespace Oblatix.ManicTime.Server.Teams
{
    /// <summary>
    /// Team managers are granted ViewUsers over the other members of the teams they manage.
    /// </summary>
    public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
    {
        public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
        {
            if (operation != Operation.ViewUsers)
                return [];
            var currentUserId = userAccessor.User.UserId;
            return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => t.Members.Any(m => m.UserId == currentUserId && m.IsManager))
                .SelectMany(t => t.Members)
                .Where(m => m.UserId != currentUserId)
                .DistinctBy(m => m.UserId)
                .ToArray();
        }
    }
}

namespace Oblatix.ManicTime.Shared.Teams
{
    public record TeamMember(int UserId, string? EnvironmentId = null, bool IsManager = false);

    public record Team(int Id, string Name, TeamMember[] Members)
    {
        public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
    }

    public class TeamDatabase(DocumentDatabase documents)
    {
        public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => documents.GetAllAsync<Team>("teams", cancellationToken);

        public Task SaveAsync(Team team, CancellationToken cancellationToken) => documents.SaveAsync($"teams/{team.Id}", team, cancellationToken);
    }
}

namespace Oblatix.ManicTime.Shared.Timelines
{
    public record TimelineOwner(int UserId);

    public partial class Timeline
    {
        public string TimelineKey { get; init; } = "";

        public int OwnerId { get; init; }

        [JsonIgnore]
        public TimelineOwner Owner => new(OwnerId);
    }

    public interface ITimelineService
    {
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default);
    }

    public class TimelineService(DocumentDatabase documents) : ITimelineService
    {
        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => documents.GetAllAsync<Timeline>("timelines", cancellationToken);

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default)
        {
            await documents.DeleteAsync($"timelines/{timelineKey}", cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}).");
        }
    }
}

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveService(DocumentDatabase documents)
    {
        public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => documents.DeleteAsync($"leave/{userId}", cancellationToken);
    }

    public class LeaveTypeDatabase(DocumentDatabase documents)
    {
        public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => documents.DeleteAsync("leaveTypes", cancellationToken);
    }
}

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves
{
    public record AnnualLeave(int Id, int UserId);

    public class AnnualLeaveDatabase(DocumentDatabase documents)
    {
        public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => documents.GetAllAsync<AnnualLeave>("annualLeave", cancellationToken);

        public Task DeleteAsync(int id, CancellationToken cancellationToken) => documents.DeleteAsync($"annualLeave/{id}", cancellationToken);
    }
}

namespace Oblatix.ManicTime.Server.Tenants
{
    public static class TenantNotifications
    {
        public const string UserUpdateCollectionNotification = "UserUpdateCollection";
    }
}

namespace Oblatix.ManicTime.Server.Notifications
{
    public record Notification(int UserId, string Name, DateTime CreatedUtc);

    /// <summary>
    /// Keeps each notification under the user it is for.
    /// </summary>
    public class NotificationService(DocumentDatabase documents, TimeProvider timeProvider)
    {
        public async Task SendNotificationToGroupMembersAsync(ServerUser[] users, string notification, CancellationToken cancellationToken)
        {
            foreach (var user in users)
                await documents.SaveAsync($"notifications/{user.UserId}/{Guid.NewGuid():N}", new Notification(user.UserId, notification, timeProvider.GetUtcNow().UtcDateTime), cancellationToken).ConfigureAwait(false);
        }

        public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => documents.DeleteAsync($"notifications/{userId}", cancellationToken);
    }
}

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore
{
    public class TagCombinationListDatabase(DocumentDatabase documents)
    {
        public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => documents.DeleteAsync("tagCombinationLists", cancellationToken);
    }
}

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments
{
    public enum AssignmentScopeType
    {
        User
    }

    public record AssignmentScope(AssignmentScopeType Type, string Id);

    public record Assignment(AssignmentScope Scope);
}

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings
{
    public class AssignmentUpdaterFactory(DocumentDatabase documents)
    {
        public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
            new(documents, (await documents.GetAsync<List<Assignment>>("assignments", cancellationToken).ConfigureAwait(false)) ?? []);
    }

    /// <summary>
    /// Changes to the stored assignments; CommitAsync stores them.
    /// </summary>
    public sealed class AssignmentUpdater(DocumentDatabase documents, List<Assignment> assignments) : IDisposable
    {
        public void DeleteAll() => assignments.Clear();

        public void DeleteRange(Func<Assignment, bool> predicate) => assignments.RemoveAll(a => predicate(a));

        public Task CommitAsync(CancellationToken cancellationToken) => documents.SaveAsync("assignments", assignments, cancellationToken);

        public void Dispose()
        {
        }
    }
}

namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>
    /// Screenshots live in the Screenshots folder of the data folder, one folder per user id.
    /// </summary>
    public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
        {
            var folder = Path.Combine(globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            return Task.CompletedTask;
        }
    }
}

namespace Oblatix.ManicTime.Server.LegacyAuth
{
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
}

namespace Oblatix.ManicTime.Server.Settings
{
    public record CustomWorkTime(int UserId)
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; init; } = new Dictionary<string, JToken>();
    }

    public static class WorkTimeSettingsExtensions
    {
        public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
            updater.Get<List<CustomWorkTime>>("WorkTime.CustomWorkTime") ?? [];

        public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
            updater.Set("WorkTime.CustomWorkTime", customWorkTimes);
    }
}

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports
{
    public record EmailReport(int UserId)
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; init; } = new Dictionary<string, JToken>();
    }

    public static class EmailReportGlobalAppSettingsExtensions
    {
        /// <summary>
        /// Drops the user's entries from the EmailReports list of the updater's scope.
        /// </summary>
        public static void CollectUserEmailReportGarbage(IGlobalAppSettingsUpdater settings, int userId, ILogger logger, TimeProvider timeProvider)
        {
            var reports = settings.Get<List<EmailReport>>("EmailReports");
            var removed = reports?.RemoveAll(r => r.UserId == userId) ?? 0;
            if (removed == 0)
                return;
            settings.Set("EmailReports", reports);
            logger.LogInformation("Removed {Count} email reports of user {UserId} at {Time}.", removed, userId, timeProvider.GetUtcNow());
        }
    }
}

namespace Oblatix.ManicTime.Shared.Multitenancy
{
    public interface IMultitenancySettings
    {
        bool Enabled { get; }
    }

    public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
    {
        public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();
    }
}
