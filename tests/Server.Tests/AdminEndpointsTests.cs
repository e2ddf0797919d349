using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The admin endpoints on the running host, called as a signed-in user.
/// </summary>
public class AdminEndpointsTests
{
    /// <summary>
    /// Fails the test on any status other than 200; the caller defaults to admin.
    /// </summary>
    private static async Task<string> GetStringAsync(TestServer server, string path, string? username = "admin")
    {
        var response = await server.SendAsync(HttpMethod.Get, path, username);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Setup_gives_the_deployment_content_to_users_with_CreateSetup_only()
    {
        using var server = new TestServer(", \"DeploymentContent\": {\"Server\": {\"Url\": \"https://server\", \"Password\": \"secret\"}}");
        server.StartHost();
        // A plain second user, for the forbidden checks below.
        await server.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "user", "user", "User"), CancellationToken.None);

        var deployment = JObject.Parse(await GetStringAsync(server, "/ui-api/setup"));

        Assert.Equal("https://server", (string)deployment["server"]!["url"]!);
        Assert.Equal("secret", (string)deployment["server"]!["password"]!);
        // All three setup routes refuse a user without CreateSetup, reads and posts alike.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "/ui-api/setup", "user")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Post, "/ui-api/setup", "user")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "/ui-api/setup/checkUser?clientUsername=admin", "user")).StatusCode);
    }

    [Fact]
    public async Task Setup_post_hands_out_the_tracker_settings_with_the_request_url()
    {
        using var server = new TestServer();
        var url = server.StartHost();

        var response = await server.SendAsync(HttpMethod.Post, "/ui-api/setup", "admin");
        var text = await response.Content.ReadAsStringAsync();

        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        // Line endings are turned into \n so the comparison passes on Windows too.
        Assert.Equal("{\n  \"server\": {\n    \"url\": \"" + url + "\"\n  },\n  \"_override\": \"forbid\"\n}", text.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task CheckUser_under_the_built_in_authentication_tells_invalid_valid_and_locked()
    {
        using var server = new TestServer();
        server.StartHost();
        await server.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "locked", "locked", "Locked", lockSecret: "x"), CancellationToken.None);

        // An empty name is Invalid, the match ignores case, and a lock secret gives Locked.
        Assert.Equal("\"Invalid\"", await GetStringAsync(server, "/ui-api/setup/checkUser?clientUsername="));
        Assert.Equal("\"Invalid\"", await GetStringAsync(server, "/ui-api/setup/checkUser?clientUsername=nobody"));
        Assert.Equal("\"Valid\"", await GetStringAsync(server, "/ui-api/setup/checkUser?clientUsername=ADMIN"));
        Assert.Equal("\"Locked\"", await GetStringAsync(server, "/ui-api/setup/checkUser?clientUsername=locked"));
    }

    [Fact]
    public async Task CheckUser_under_Windows_authentication_needs_a_domain_and_ends_in_the_codes_catch_off_Windows()
    {
        // Runs only off Windows; on Windows it returns at once.
        if (OperatingSystem.IsWindows())
            return;
        using var server = new TestServer(", \"AuthenticationType\": \"Windows\"");
        server.StartHost();

        Assert.Equal("\"Invalid\"", await GetStringAsync(server, "/ui-api/setup/checkUser?clientUsername=name"));
        // A name without a domain is refused before any Windows check, so nothing is logged.
        Assert.DoesNotContain("Error checking Windows user", server.ReadLog());
        // A new password travels in the form body, not in the URL.
        var posted = await server.SendAsync(HttpMethod.Post, "/ui-api/setup/checkUser?clientUsername=DOMAIN%5Cname&updateClientPassword=true", "admin",
            new FormUrlEncodedContent([new("clientPassword", "p")]));
        Assert.Equal("\"Invalid\"", await posted.Content.ReadAsStringAsync());
        Assert.Contains("Error checking Windows user name", server.ReadLog());
    }

    [Fact]
    public async Task Screenshots_settings_are_saved_enabled_with_a_folder_or_the_default_and_disabled()
    {
        using var server = new TestServer();
        server.StartHost();

        await server.SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30", "admin");
        var saved = await GetStringAsync(server, "/ui-api/screenshotsSettings");
        await server.SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=false", "admin");
        var disabled = await GetStringAsync(server, "/ui-api/screenshotsSettings");
        await server.SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=true", "admin");

        // Disabling keeps the folder and days; enabling with the default path sets both to null.
        Assert.Equal("{\"enabled\":true,\"dir\":\"/shots\",\"keepDays\":30}", saved);
        Assert.Equal("{\"enabled\":false,\"dir\":\"/shots\",\"keepDays\":30}", disabled);
        Assert.Equal("{\"enabled\":true,\"dir\":null,\"keepDays\":null}", await GetStringAsync(server, "/ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task Screenshots_settings_under_OpenIdConnect_show_only_enabled_and_change_nothing()
    {
        using var server = new TestServer(", \"AuthenticationType\": \"OpenIdConnect\", \"ScreenshotsSettings\": {\"Enabled\": true, \"Dir\": \"/shots\", \"KeepDays\": 5}");
        server.StartHost();

        // The post is ignored under OpenIdConnect, and the read hides dir and keepDays.
        await server.SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=false", "admin");

        Assert.Equal("{\"enabled\":true,\"dir\":null,\"keepDays\":null}", await GetStringAsync(server, "/ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task License_reads_and_checks_give_users_without_EditSettings_nothing_and_end_at_the_hidden_values_for_the_admin()
    {
        using var server = new TestServer();
        server.StartHost();
        await server.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "user", "user", "User"), CancellationToken.None);

        // Without EditSettings the read gives no content and the check gives all-null fields.
        Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Get, "/ui-api/license", "user")).StatusCode);
        Assert.Equal("{\"errorMessage\":null,\"freeUpgradeExpirationDate\":null,\"quantity\":null}", await GetStringAsync(server, "/ui-api/license/check?licenseName=A&licenseKey=B", "user"));
        // The admin's read and check reach the hidden values, which fail in this host, giving 500
        // and a log line.
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.SendAsync(HttpMethod.Get, "/ui-api/license", "admin")).StatusCode);
        Assert.Contains("Hidden value 0 is not available.", server.ReadLog());
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.SendAsync(HttpMethod.Get, "/ui-api/license/check?licenseName=A&licenseKey=B", "admin")).StatusCode);
        Assert.Contains("LicenseStatusService.GetLicenseStatus", server.ReadLog());
    }

    [Fact]
    public async Task License_post_stores_the_trial_refuses_an_unchecked_license_and_ignores_other_types()
    {
        using var server = new TestServer();
        server.StartHost();
        StringContent Json(string type) => new("{\"licenseType\":\"" + type + "\",\"licenseName\":\"A\",\"licenseKey\":\"B\"}", System.Text.Encoding.UTF8, "application/json");
        string? StoredLicense() => server.Settings.GetSnapshot().GetClientSettings()?.DeserializeGlobal()?.Licensing?.License;

        // An unknown type is accepted, a license is refused before anything is stored, and a trial
        // stores an empty string rather than null.
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "/ui-api/license", "admin", Json("other"))).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.SendAsync(HttpMethod.Post, "/ui-api/license", "admin", Json("license"))).StatusCode);
        Assert.Null(StoredLicense());
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "/ui-api/license", "admin", Json("trial"))).StatusCode);
        Assert.Equal("", StoredLicense());
    }
}
