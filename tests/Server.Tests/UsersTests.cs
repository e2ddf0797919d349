using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;
using Xunit;

namespace Server.Tests;

public sealed class UsersTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private readonly TestServer _server;
    private readonly IServiceProvider _services;
    private readonly UserService _users;
    private readonly IUserDatabase _db;
    private readonly DocumentDatabase _docs;

    public UsersTests() : this("")
    {
    }

    /// <summary>
    /// The settings text goes to TestServer as given. The other callers pass a fragment that begins
    /// with a comma, and the default passes empty text.
    /// </summary>
    private UsersTests(string settings)
    {
        _server = new TestServer(settings);
        // xUnit constructors cannot be async, so the container start is waited on here. Every test
        // gets its own server and service provider.
        _services = _server.StartContainerAsync().Result;
        _users = _services.GetRequiredService<UserService>();
        _db = _services.GetRequiredService<IUserDatabase>();
        _docs = _services.GetRequiredService<DocumentDatabase>();
    }

    public void Dispose() => _server.Dispose();

    private async Task<ServerUser> Windows(string sid, string name) => (await _users.GetOrCreateUserAsync(new WindowsUser(sid, name), Ct)).User;

    /// <summary>
    /// The key is the lower-cased name, so Builtin("Bob") is keyed "bob". The given name is kept as
    /// the username.
    /// </summary>
    private Task<ServerUser> Builtin(string name, string? lockSecret = null) => _db.SaveAsync(ServerUser.CreateNew("ManicTime", name.ToLowerInvariant(), name, name, lockSecret: lockSecret), Ct);

    /// <summary>
    /// Each call opens a fresh connection through Database.Current. It therefore sees rows the
    /// services wrote through their own connections.
    /// </summary>
    private static async Task<long> CountAsync(string sql, object param) =>
        await (await Database.Current.OpenNewConnectionAsync()).ExecuteScalarAsync<long>(sql, param);

    private static async Task ExecuteAsync(string sql, object param) =>
        await (await Database.Current.OpenNewConnectionAsync()).ExecuteAsync(sql, param);

    [Fact]
    public async Task Outside_users_are_created_found_renamed_and_listed_in_order()
    {
        // The same SID finds the existing user, and the third call stores the new name under the
        // same id.
        var created = await _users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"CORP\ann"), Ct);
        var found = await _users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"CORP\ann"), Ct);
        await _users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"CORP\anna"), Ct);
        // Both list calls return users in the order they were requested, not in id or name order.
        var list = await _users.GetOrCreateUsersAsync([new WindowsUser("S-2", "bob"), new WindowsUser("S-1-5-21-7", @"CORP\anna")], Ct);
        var all = await _users.GetAllAsync([new WindowsUser("S-1-5-21-7", @"CORP\anna"), new WindowsUser("S-2", "bob")], Ct);

        Assert.False(created.Existed);
        Assert.True(found.Existed);
        Assert.Equal(created.User.UserId, found.ServerUser.UserId);
        Assert.Equal(@"CORP\anna", (await _db.GetAsync(created.User.UserId, Ct))!.Username);
        Assert.Equal(["bob", @"CORP\anna"], list.Select(u => u.Username));
        Assert.Equal([@"CORP\anna", "bob"], all.Select(u => u.Username));
        // An unknown built-in user is not created on demand.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(new ManicTimeUser("nobody@x.com"), Ct));
    }

    [Fact]
    public async Task CreateUserSource_makes_a_built_in_source_that_finds_the_seeded_admin()
    {
        // The key comes out lower-cased, so "ADMIN" finds the seeded admin. User id 1 is that
        // admin throughout these tests.
        var source = _users.CreateUserSource("ADMIN", "Admin");

        var admin = await _users.GetAsync(source, Ct);

        Assert.Equal(("ManicTime", "admin"), (source.UserType, source.UserKey));
        Assert.Equal(UserRole.Admin, admin.Role);
        // A built-in source with no stored user gives null rather than creating one.
        Assert.Null(await _users.GetAsync(_users.CreateUserSource("other"), Ct));
    }

    [Fact]
    public async Task SetPrimaryTeam_stores_the_team_and_gives_null_for_an_unknown_user()
    {
        Assert.Equal(7, (await _users.SetPrimaryTeamAsync(1, 7, Ct)).PrimaryTeamId);
        Assert.Equal(7, (await _db.GetAsync(1, Ct))!.PrimaryTeamId);
        // An unknown id gives null rather than an exception.
        Assert.Null(await _users.SetPrimaryTeamAsync(99, 7, Ct));
    }

    [Fact]
    public async Task SetMailError_refuses_unknown_other_type_and_not_active_users_and_stores_the_error()
    {
        var windows = await Windows("S-1", "w");
        var active = await Builtin("l@x.com", lockSecret: "secret");

        // The checks run in order: an unknown id gives ArgumentException, then the Windows user is
        // refused by type, then the seeded admin is refused by active status. Only the user saved
        // with a lock secret is accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(99, "x", Ct));
        Assert.Equal("Invalid user type", (await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(windows.UserId, "x", Ct))).Message);
        Assert.Equal("Invalid user active status.", (await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(1, "x", Ct))).Message);
        await _users.SetMailErrorAsync(active.UserId, "bounced", Ct);
        var stored = (await _db.GetAsync(active.UserId, Ct))!;
        Assert.Equal("bounced", stored.MailError);
        Assert.NotNull(stored.MailErrorAt);
    }

    [Fact]
    public async Task ChangeUserEmail_renames_a_built_in_user_and_ends_at_the_hidden_cipher_keys_with_a_password()
    {
        // The stored password is what makes the rename go on to the cipher step. The admin rename
        // above completes without one.
        var withPassword = await _db.SaveAsync(ServerUser.CreateNew("ManicTime", "p@x.com", "p@x.com", "P") with { Password = "hash" }, Ct);

        await _users.ChangeUserEmailAsync(1, "boss@x.com", Ct);

        var admin = (await _db.GetAsync(1, Ct))!;
        Assert.Equal(("boss@x.com", "boss@x.com"), (admin.Username, admin.UserKey));
        await Assert.ThrowsAsync<NotFoundException>(() => _users.ChangeUserEmailAsync(99, "n@x.com", Ct));
        await EndsAtCipher(() => _users.ChangeUserEmailAsync(withPassword.UserId, "n@x.com", Ct));
    }

    /// <summary>
    /// Any exception type passes. The test only checks that the stack runs through a frame named
    /// TripleDesCipher, so it pins how far the call gets, not its result.
    /// </summary>
    private static async Task EndsAtCipher(Func<Task> action)
    {
        var exception = await Assert.ThrowsAnyAsync<Exception>(action);
        Assert.Contains("TripleDesCipher", exception.StackTrace);
    }

    [Fact]
    public async Task Password_and_lock_jobs_refuse_missing_arguments_and_end_at_the_hidden_cipher_keys()
    {
        await Builtin("locked@x.com", lockSecret: "s");
        await _db.SaveAsync((await Builtin("reset@x.com", lockSecret: "s")).ForgetPassword("r", DateTime.UtcNow), Ct);
        await Builtin("open@x.com");
        var empty = new ManicTimeUser("open@x.com");
        var full = new ManicTimeUser("open@x.com", "O", "pw", "t", "c", "lock", "reset") { PasswordResetDate = DateTime.UtcNow };

        // Each operation refuses a ManicTimeUser that holds only a username before any lookup.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(empty, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.LockUserAsync(empty, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.UnlockUserAsync(empty, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(empty, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordAsync(empty, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordHardAsync(empty, Ct));
        await EndsAtCipher(() => _users.CreateUserAsync(new ManicTimeUser("new@x.com", lockSecret: "s"), Ct));
        await EndsAtCipher(() => _users.LockUserAsync(full, Ct));
        await EndsAtCipher(() => _users.UnlockUserAsync(new ManicTimeUser("locked@x.com", "L", "pw", "t", "c", "s"), Ct));
        await EndsAtCipher(() => _users.ForgetPasswordAsync(full, Ct));
        // The reset secret "r" matches the one set by ForgetPassword above.
        await EndsAtCipher(() => _users.ResetPasswordAsync(new ManicTimeUser("reset@x.com", "R", "pw", "t", "c", null, "r"), Ct));
        await EndsAtCipher(() => _users.ResetPasswordHardAsync(full, Ct));
    }

    [Fact]
    public async Task CanAddNewUser_ends_at_the_hidden_licence()
    {
        // Only the exception type and a frame name in the stack are checked. The call is expected
        // to stop there on every run.
        var exception = await Assert.ThrowsAsync<NotSupportedException>(() => _users.CanAddNewUserAsync(Ct));
        Assert.Contains("StateMaskHelper.ywt", exception.StackTrace);
    }

    [Fact]
    public async Task ArchiveUser_archives_a_stored_user_and_gives_null_for_an_unknown_one()
    {
        var user = await Windows("S-1", "w");

        Assert.True((await _users.ArchiveUser(user, Ct))!.Archived);
        Assert.DoesNotContain(await _db.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, Ct), u => u.UserId == user.UserId);
        // This user was never stored. Lookup uses type and key, so nothing is found and nothing is
        // archived.
        Assert.Null(await _users.ArchiveUser(new ServerUser { UserType = "Windows", UserKey = "S-9" }, Ct));
    }

    [Fact]
    public async Task Delete_marks_the_user_deleted_and_removes_its_password_resets()
    {
        var user = await Windows("S-1", "w");
        await ExecuteAsync("INSERT INTO PasswordResetConfirmation (UserId, ExpiresAt) VALUES (@UserId, @at)", new { user.UserId, at = DateTime.Now });

        // This is a soft delete: the row stays with Deleted set, but the user's password reset
        // rows are removed.
        await _users.Delete(user.UserId, Ct);

        Assert.True((await _db.GetAsync(user.UserId, Ct))!.Deleted);
        Assert.Equal(0, await CountAsync("SELECT count(*) FROM PasswordResetConfirmation", new { }));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_removes_only_deleted_users_references()
    {
        var deleted = await _db.SaveAsync((await Windows("S-1", "w")).Delete(), Ct);
        await ExecuteAsync("INSERT INTO PasswordResetConfirmation (UserId, ExpiresAt) VALUES (@a, @at), (1, @at)", new { a = deleted.UserId, at = DateTime.Now });

        await _users.RemoveAllDeletedUserReferencesAsync(Ct);

        // User 1 is not deleted, so its row must survive. A total of 1 shows that the deleted
        // user's row is gone.
        Assert.Equal(1, await CountAsync("SELECT count(*) FROM PasswordResetConfirmation WHERE UserId = 1", new { }));
        Assert.Equal(1, await CountAsync("SELECT count(*) FROM PasswordResetConfirmation", new { }));
    }

    [Fact]
    public async Task DeleteAsync_removes_the_user_row_and_refuses_an_unknown_user()
    {
        var user = await Windows("S-1", "w");

        await _users.DeleteAsync(user.UserId, Ct);

        Assert.Null(await _db.GetAsync(user.UserId, Ct));
        // The row no longer exists, so a second delete of the same id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.DeleteAsync(user.UserId, Ct));
    }

    [Fact]
    public async Task Deactivate_clears_the_pending_login_work_time_settings_and_timelines_and_marks_deleted()
    {
        var user = await Windows("S-1", "w");
        await _docs.SaveAsync($"pendingLogins/{user.UserId}", new { user.UserId }, Ct);
        await _docs.SaveAsync("timelines/t1", new Timeline { TimelineKey = "t1", OwnerId = user.UserId }, Ct);
        await ExecuteAsync("INSERT INTO UserDateTimeSetting (UserId) VALUES (@UserId)", new { user.UserId });

        var deactivated = await _users.DeactivateAsync(user, Ct);

        Assert.True(deactivated.Deleted);
        Assert.Null(await _docs.GetAsync<object>($"pendingLogins/{user.UserId}", Ct));
        Assert.Empty(await _services.GetRequiredService<ITimelineService>().GetTimelinesAsync(Ct));
        Assert.Equal(0, await CountAsync("SELECT count(*) FROM UserDateTimeSetting", new { }));
    }

    /// <summary>
    /// Gives the user, and a second id 100 higher, the same documents, rows, role, team and
    /// assignment entries and screenshot folder. If the user gets id 2, the neighbour is 102, which
    /// has no user row. The delete tests can then show that only the user's own items go.
    /// </summary>
    private async Task<ServerUser> UserWithBelongingsAsync()
    {
        var user = await Windows("S-1", "w");
        var other = user.UserId + 100;
        foreach (var id in new[] { user.UserId, other })
        {
            await _docs.SaveAsync($"timelines/t{id}", new Timeline { TimelineKey = $"t{id}", OwnerId = id }, Ct);
            await _docs.SaveAsync($"leave/{id}/1", new { }, Ct);
            await _docs.SaveAsync($"notifications/{id}/1", new { }, Ct);
            await _docs.SaveAsync($"annualLeave/{id}", new { Id = id, UserId = id }, Ct);
            await ExecuteAsync("INSERT INTO UserDateTimeSetting (UserId) VALUES (@id)", new { id });
            Directory.CreateDirectory(Path.Combine(_server.Folder, "Data", "Screenshots", id.ToString()));
        }
        await _docs.SaveAsync("serverRoles/r", new ServerRole("r", "PowerUser", [user.UserId, other]), Ct);
        await _docs.SaveAsync("teams/1", new Team(1, "T", [new(user.UserId), new(other)]), Ct);
        // This leave type belongs to no user. It survives a plain delete and is cleared only with
        // multitenancy.
        await _docs.SaveAsync("leaveTypes/1", new { }, Ct);
        await _docs.SaveAsync("assignments", new[] { new Assignment(new(AssignmentScopeType.User, user.UserId.ToString())), new Assignment(new(AssignmentScopeType.User, other.ToString())) }, Ct);
        using var settings = await _server.Settings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], Ct);
        settings.Set("Theme", "dark");
        settings.Set("EmailReports", new[] { new { UserId = user.UserId } });
        await settings.CommitAsync(Ct);
        return user;
    }

    [Fact]
    public async Task DeleteUserAsync_removes_the_user_and_what_is_theirs_only()
    {
        var user = await UserWithBelongingsAsync();
        var other = user.UserId + 100;

        await _users.DeleteUserAsync(user, Ct);

        Assert.Null(await _db.GetAsync(user.UserId, Ct));
        Assert.Equal([other], (await _services.GetRequiredService<ITimelineService>().GetTimelinesAsync(Ct)).Select(t => t.OwnerId));
        Assert.Equal([other], (await _docs.GetAsync<ServerRole>("serverRoles/r", Ct))!.UserIds);
        Assert.Equal([other], (await _docs.GetAsync<Team>("teams/1", Ct))!.Members.Select(m => m.UserId));
        Assert.Single(await _docs.GetAllAsync<object>("leave", Ct));
        Assert.Single(await _docs.GetAllAsync<object>("notifications", Ct));
        Assert.Single(await _docs.GetAllAsync<object>("annualLeave", Ct));
        Assert.Single(await _docs.GetAllAsync<object>("leaveTypes", Ct));
        Assert.Equal([other.ToString()], (await _docs.GetAsync<Assignment[]>("assignments", Ct))!.Select(a => a.Scope.Id));
        Assert.Equal(1, await CountAsync("SELECT count(*) FROM UserDateTimeSetting", new { }));
        Assert.False(Directory.Exists(Path.Combine(_server.Folder, "Data", "Screenshots", user.UserId.ToString())));
        Assert.True(Directory.Exists(Path.Combine(_server.Folder, "Data", "Screenshots", other.ToString())));
        using var settings = await _server.Settings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], Ct);
        Assert.Empty(settings.GetAllRootKeys());
    }

    [Fact]
    public async Task DeleteUserAsync_with_multitenancy_clears_the_tenants_leave_types_tag_lists_and_assignments()
    {
        // This second instance runs its own server with multitenancy on. `using` disposes that
        // server at the end of the test.
        using var tenant = new UsersTests(", \"MultitenancyEnabled\": true");
        var user = await tenant.UserWithBelongingsAsync();
        await tenant._docs.SaveAsync("tagCombinationLists/1", new { }, Ct);

        await tenant._users.DeleteUserAsync(user, Ct);

        Assert.Empty(await tenant._docs.GetAllAsync<object>("leaveTypes", Ct));
        Assert.Empty(await tenant._docs.GetAllAsync<object>("tagCombinationLists", Ct));
        // The assignments document itself remains, but with no entries.
        Assert.Empty((await tenant._docs.GetAsync<Assignment[]>("assignments", Ct))!);
    }

    [Fact]
    public async Task RemoveUserSettings_drops_only_the_users_custom_work_times()
    {
        using (var updater = await _server.Settings.GetUpdaterForGlobalScopeAsync(Ct))
        {
            updater.Set("WorkTime.CustomWorkTime", new[] { new { UserId = 5, Hours = 6 }, new { UserId = 6, Hours = 7 } });
            await updater.CommitAsync(Ct);
        }

        // Only the entry with UserId 5 is removed from the global list. The entry for user 6 must
        // come through unchanged.
        await _users.RemoveUserSettings(5, Ct);

        // Whitespace and line breaks are stripped so that the check depends only on the JSON
        // content, not on its formatting.
        Assert.Equal("[{\"UserId\":6,\"Hours\":7}]", Newtonsoft.Json.JsonConvert.SerializeObject(_server.Settings.GetSnapshot().Get<object>("WorkTime.CustomWorkTime")).Replace(" ", "").Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_removes_resets_older_than_a_day_and_undated_ones()
    {
        var old = await _db.SaveAsync((await Builtin("old@x.com")).ForgetPassword("s", DateTime.UtcNow.AddDays(-2)), Ct);
        var fresh = await _db.SaveAsync((await Builtin("new@x.com")).ForgetPassword("s", DateTime.UtcNow.AddHours(-1)), Ct);
        // `with` sets only the secret and leaves the reset date empty.
        var undated = await _db.SaveAsync((await Builtin("undated@x.com")) with { PasswordResetSecret = "s" }, Ct);

        await _users.RemoveAllExpiredPasswordResetsAsync(Ct);

        Assert.Null((await _db.GetAsync(old.UserId, Ct))!.PasswordResetSecret);
        Assert.Equal("s", (await _db.GetAsync(fresh.UserId, Ct))!.PasswordResetSecret);
        Assert.Null((await _db.GetAsync(undated.UserId, Ct))!.PasswordResetSecret);
    }

    [Fact]
    public async Task RenameDuplicateUsernames_keeps_the_first_and_renames_the_others_old_old1()
    {
        await Builtin("bob");
        await Windows("S-1", "Bob");
        await Windows("S-2", "BOB");

        await _users.RenameDuplicateUsernames(Ct);

        Assert.Equal(["admin", "bob", "Bob_old", "BOB_old1"], (await _db.GetAllUsersAsync(Ct)).Select(u => u.Username));
    }

    [Fact]
    public async Task User_count_skips_deleted_and_lone_Windows_users_counts_a_username_once_and_stays_below_500()
    {
        await Windows("S-1", "lone");
        await _db.SaveAsync((await Builtin("gone")).Delete(), Ct);
        await Builtin("dup");
        await Windows("S-2", "dup");
        for (var i = 0; i < 497; i++)
            await Builtin($"u{i}");

        Assert.True(await _users.IsUserCountBelowLicenseLimitAsync(Ct));
        // Any name outside u0..u496 works here. It only has to add a 500th counted user.
        await Builtin("u500");
        Assert.False(await _users.IsUserCountBelowLicenseLimitAsync(Ct));
    }

    [Fact]
    public async Task Allowed_operations_come_from_team_managers_explicit_rights_and_the_authentication_type()
    {
        var member = await Builtin("member");
        var manager = await Builtin("manager");
        var stranger = await Builtin("stranger");
        await _docs.SaveAsync("teams/1", new Team(1, "T", [new(member.UserId), new(manager.UserId, IsManager: true)]), Ct);

        var byManager = await _users.GetAllowedOperationsAsync([member, stranger], manager.UserId, Ct);
        var byAdmin = await _users.GetAllowedOperationsAsync(stranger, 1, Ct);
        var listed = await _users.GetUsersAllowedOperationsAsync(stranger.UserId, [stranger, member], Ct);

        Assert.Equal([ServerUserOperation.View, ServerUserOperation.Edit], byManager[member.UserId]);
        Assert.Empty(byManager[stranger.UserId]);
        Assert.Empty(await _users.GetAllowedOperationsAsync(member, stranger.UserId, Ct));
        Assert.Equal([ServerUserOperation.View, ServerUserOperation.Edit], byAdmin);
        Assert.Equal([ServerUserOperation.View, ServerUserOperation.Edit], listed[member.UserId]);
        Assert.True(await _users.HasUserOperationAsync(stranger.UserId, member, ServerUserOperation.Edit, Ct));
        // A deleted target grants nothing, not even View.
        Assert.False(await _users.HasUserOperationAsync(stranger.UserId, member.Delete(), ServerUserOperation.View, Ct));
        // Under Windows authentication the admin may edit itself but not a built-in member.
        using var windows = new UsersTests(", \"AuthenticationType\": \"Windows\"");
        Assert.False(await windows._users.HasUserOperationAsync(1, member, ServerUserOperation.Edit, Ct));
        Assert.True(await windows._users.HasUserOperationAsync(1, (await windows._db.GetAsync(1, Ct))!, ServerUserOperation.Edit, Ct));
    }

    /// <summary>
    /// The checker is resolved from a scope built for this user and these operations, so it treats
    /// that user as the current one.
    /// </summary>
    private VisibleUsersChecker CheckerFor(ServerUser user, params Operation[] operations) =>
        _services.GetRequiredService<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId)))
            .ServiceProvider.GetRequiredService<VisibleUsersChecker>();

    [Fact]
    public async Task Visible_users_follow_the_filter_ViewUsers_and_the_teams_the_user_manages()
    {
        var member = await Builtin("member");
        var manager = await Builtin("manager");
        var stranger = await Builtin("stranger");
        await _docs.SaveAsync("teams/1", new Team(1, "T", [new(member.UserId), new(manager.UserId, IsManager: true)]), Ct);
        var byManager = CheckerFor(manager);

        // An empty request gives an empty result rather than every visible user.
        Assert.Empty(await byManager.GetUsersVisibleToCurrentUserAsync([], Ct));
        Assert.Equal([manager], await byManager.GetUsersVisibleToCurrentUserAsync([manager.UserId], Ct));
        Assert.Equal([member.UserId, manager.UserId], (await byManager.GetAllUsersVisibleToCurrentUserAsync(Ct)).Select(u => u.UserId));
        // Ids the manager cannot see are dropped rather than refused.
        Assert.Equal([member.UserId], (await byManager.GetUsersVisibleToCurrentUserAsync([member.UserId, stranger.UserId], Ct)).Select(u => u.UserId));
        // ViewUsers shows all four users: the seeded admin and the three made here.
        Assert.Equal(4, (await CheckerFor(stranger, Operation.ViewUsers).GetAllUsersVisibleToCurrentUserAsync(Ct)).Length);
        // A user with no managed team and no ViewUsers sees only itself.
        Assert.Equal([stranger.UserId], (await CheckerFor(stranger).GetAllUsersVisibleToCurrentUserAsync(Ct)).Select(u => u.UserId));
    }

    [Fact]
    public async Task With_multitenancy_only_oneself_is_visible()
    {
        using var tenant = new UsersTests(", \"MultitenancyEnabled\": true");
        var admin = (await tenant._db.GetAsync(1, Ct))!;
        var checker = tenant.CheckerFor(admin, Operation.ViewUsers);

        // With multitenancy even ViewUsers shows only the current user.
        Assert.Equal([admin], await checker.GetAllUsersVisibleToCurrentUserAsync(Ct));
        Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([2], Ct));
    }

    /// <summary>
    /// Off Windows the directory paths end in the platform's exception or the code's own catch; the
    /// multi-account rename ends at the hidden licence first.
    /// </summary>
    [Fact]
    public async Task Windows_only_paths_end_in_the_platforms_exception_off_Windows()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows())
            return;
        var finder = _services.GetRequiredService<IWindowsUserFinder>();
        var user = await Windows("S-1-5-21-1-2-3-1001", @"CORP\w");

        Assert.Throws<PlatformNotSupportedException>(() => finder.Find("w"));
        Assert.Throws<PlatformNotSupportedException>(() => finder.FindBySecurityId(user.UserKey));
        Assert.Throws<PlatformNotSupportedException>(() => finder.FindDomainUserLogin("w"));
        // No directory API is registered off Windows.
        Assert.Null(_services.GetService<IActiveDirectoryApi>());
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _users.UpdateNamesFromActiveDirectory([user], Ct));
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _users.UpdateUserDetailsFromActiveDirectoryAsync([user], Ct));
        // This rename is expected to stop at a frame named StateMaskHelper.ywt before any
        // directory call is made.
        var hidden = await Assert.ThrowsAsync<NotSupportedException>(() => _users.RenameDuplicateUsernamesAsync(Ct));
        Assert.Contains("StateMaskHelper.ywt", hidden.StackTrace);
    }
}
