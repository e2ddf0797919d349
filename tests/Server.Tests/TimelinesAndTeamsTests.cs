using System.Diagnostics;
using System.Reactive.Subjects;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Entities;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public sealed class TimelinesAndTeamsTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own server, disposed in
    /// Dispose.
    /// </summary>
    private readonly TestServer _server = new();
    private IServiceProvider _services = null!;

    public void Dispose() => _server.Dispose();

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task StartAsync()
    {
        _services = await _server.StartContainerAsync();
        // The seeded admin (user 1) owns a server tag timeline and a tag timeline sent from a laptop.
        await SaveTimelineAsync(new Timeline { TimelineKey = "srv", OwnerId = 1, SchemaName = "Tags", Tags = [new(Guid.NewGuid(), "A")] });
        await SaveTimelineAsync(new Timeline { TimelineKey = "laptop", OwnerId = 1, SchemaName = "Tags", DeviceName = "LAPTOP", Tags = [new(Guid.NewGuid(), "B"), new(Guid.NewGuid(), "C")] });
    }

    private Task SaveTimelineAsync(Timeline timeline) => Get<DocumentDatabase>().SaveAsync($"timelines/{timeline.TimelineKey}", timeline, Ct);

    /// <summary>
    /// A new lifetime scope keeps the token with the given operations to this one call.
    /// </summary>
    private async Task MergeAsync(string key, params Operation[] operations)
    {
        await using var scope = Get<ILifetimeScope>().BeginLifetimeScope();
        scope.Resolve<AuthorizationTokenAccessor>().Token = new AuthorizationToken(operations);
        await scope.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, Ct);
    }

    [Fact]
    public async Task Merge_copies_the_tags_into_the_owners_server_tag_timeline_as_new_tags_and_deletes_the_source()
    {
        await StartAsync();
        var sourceTags = (await Get<ITimelineService>().GetTimelineAsync("laptop", Ct))!.Tags;

        Task merge;
        // The source is locked the way a client sync holds it.
        using (await Get<TimelineLockService>().LockTimelineForUpdateAsync("laptop", TimeSpan.Zero, Ct))
        {
            // A client sync holds the source when the merge starts, and adds a tag before it lets go.
            merge = MergeAsync("laptop", Operation.EditTimelines);
            // The delay gives the merge time to start and block on the source lock.
            await Task.Delay(500);
            var synced = (await Get<ITimelineService>().GetTimelineAsync("laptop", Ct))!;
            synced.Tags.Add(new(Guid.NewGuid(), "D"));
            await SaveTimelineAsync(synced);
        }
        await merge;

        var target = (await Get<ITimelineService>().GetTimelineAsync("srv", Ct))!;
        // The target's tags come first, then the source's in order, including "D" saved under the
        // lock, so the merge reads the source only after it gets the lock.
        Assert.Equal(["A", "B", "C", "D"], target.Tags.Select(t => t.Name));
        // Copied tags get new ids.
        Assert.Empty(target.Tags.Select(t => t.Id).Intersect(sourceTags.Select(t => t.Id)));
        Assert.Null(await Get<ITimelineService>().GetTimelineAsync("laptop", Ct));
    }

    [Fact]
    public async Task Merge_refuses_missing_timelines_owners_without_server_tag_timeline_itself_no_permission_and_a_held_lock()
    {
        await StartAsync();
        // Owner 2 has no server tag timeline to merge into.
        await SaveTimelineAsync(new Timeline { TimelineKey = "other", OwnerId = 2, SchemaName = "Tags", DeviceName = "PC" });

        await Assert.ThrowsAsync<NotFoundException>(() => MergeAsync("nope", Operation.EditTimelines));
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("other", Operation.EditTimelines));
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("srv", Operation.EditTimelines));
        // Without EditTimelines the merge throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => MergeAsync("laptop"));

        // With the target locked the merge waits about 10 s and then times out.
        var watch = Stopwatch.StartNew();
        using (await Get<TimelineLockService>().LockTimelineForUpdateAsync("srv", TimeSpan.Zero, Ct))
            await Assert.ThrowsAsync<TimeoutException>(() => MergeAsync("laptop", Operation.EditTimelines));
        Assert.InRange(watch.Elapsed.TotalSeconds, 9.5, 15);
        // A failed merge leaves both timelines as they were.
        Assert.Single((await Get<ITimelineService>().GetTimelineAsync("srv", Ct))!.Tags);
        Assert.NotNull(await Get<ITimelineService>().GetTimelineAsync("laptop", Ct));
    }

    [Fact]
    public async Task ErrorHelper_names_key_owner_device_and_schema_or_only_the_key_when_the_lookup_fails()
    {
        await StartAsync();
        // A document that is not a timeline makes the lookup fail, so the message names only the
        // key.
        await Get<DocumentDatabase>().SaveAsync("timelines/broken", "not a timeline", Ct);
        var helper = Get<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // The message names the key, owner username, device and schema.
        Assert.Equal($"Error on timeline laptop, admin, LAPTOP, Tags. {error}", await helper.CreateTimelineErrorMessageAsync(error, "laptop", Ct));
        Assert.Equal($"Error on timeline nope. {error}", await helper.CreateTimelineErrorMessageAsync(error, "nope", Ct));
        Assert.Equal($"Error on timeline broken. {error}", await helper.CreateTimelineErrorMessageAsync(error, "broken", Ct));
    }

    [Fact]
    public async Task Primary_teams_follow_the_rule_after_start_and_after_a_team_save_until_stop()
    {
        _server.StartHost();
        var watch = Stopwatch.StartNew();
        _services = _server.Services;
        var users = Get<IUserDatabase>();
        var teams = Get<TeamDatabase>();
        // Ann and Bob point at team 4 and Cid at team 9, which does not exist.
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann").SetPrimaryTeamId(4), Ct);
        var bob = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob", "bob", "Bob").SetPrimaryTeamId(4), Ct);
        var cid = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "cid", "cid", "Cid").SetPrimaryTeamId(9), Ct);
        // Stored without publishing, so only the run 10 s after start sees them.
        foreach (var team in new Team[] { new(2, "Two", [new(ann.UserId), new(bob.UserId, "env")]), new(3, "Three", [new(bob.UserId)]), new(4, "Four", [new(ann.UserId), new(bob.UserId, "env")]) })
            await Get<DocumentDatabase>().SaveAsync($"teams/{team.Id}", team, Ct);

        async Task<int?[]> PrimaryTeamsAsync() => (await users.GetAllUsersAsync(Ct)).Select(u => u.PrimaryTeamId).ToArray();
        async Task WaitForAsync(int?[] expected)
        {
            while (!(await PrimaryTeamsAsync()).SequenceEqual(expected) && watch.Elapsed < TimeSpan.FromSeconds(20))
                await Task.Delay(100);
        }

        // Users come in id order: admin, Ann, Bob, Cid. Ann keeps 4, Bob moves to 3 because his
        // team 4 membership has an environment, and Cid's missing team becomes null.
        await WaitForAsync([null, 4, 3, null]);
        Assert.InRange(watch.Elapsed.TotalSeconds, 9, 14);

        watch.Restart();
        // A save through TeamDatabase publishes TeamSaved, so Cid is given team 1 within a few
        // seconds.
        await teams.SaveAsync(new Team(1, "One", [new(cid.UserId)]), Ct);
        await WaitForAsync([null, 4, 3, 1]);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 4);

        _server.Controller!.Stop("test");
        // After stop nothing listens for team saves, and even a direct schedule changes no primary
        // team.
        Assert.False(Get<Subject<TeamSaved>>().HasObservers);
        await teams.SaveAsync(new Team(3, "Three", []), Ct);
        Get<PrimaryTeamUpdaterScheduler>().Schedule(TimeSpan.Zero);
        await Task.Delay(1500);
        Assert.Equal([null, 4, 3, 1], await PrimaryTeamsAsync());

        // With team 1 excluded, Cid drops out, admin has no team, and the groups come back ordered
        // by team id.
        var byTeam = (await users.GetAllUsersAsync(Ct)).GroupByPrimaryTeam(u => u, (await teams.GetAllAsync(Ct)).Where(t => t.Id != 1).ToDictionary(t => t.Id));
        Assert.Equal([(3, "bob"), (4, "ann")], byTeam.SelectMany(g => g.Select(u => (g.Key.Id, u.Username))).OrderBy(p => p.Id));
    }
}
