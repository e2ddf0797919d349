using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// An endpoint that needs a signed-in user; it answers with the user and the operations of its token.
/// </summary>
[Authorize]
[Route("test/whoami")]
public class WhoAmIController(IUserAccessor userAccessor, IAuthorizationTokenAccessor tokenAccessor) : Controller
{
    [HttpGet]
    public string Get() => userAccessor.User.Username + ":" + string.Join(",", Enum.GetValues<Operation>().Where(tokenAccessor.Token.IsAuthorized));
}

public class UsersSignInTests
{
    private static async Task<HttpResponseMessage> GetAsync(TestServer server, string? username)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/test/whoami");
        if (username != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":")));
        return await server.Http.SendAsync(request);
    }

    [Fact]
    public async Task Basic_sign_in_reaches_an_Authorize_endpoint_as_the_seeded_admin_and_refuses_others()
    {
        using var server = new TestServer();
        server.StartHost();
        var db = server.Services.GetRequiredService<IUserDatabase>();
        await db.SaveAsync(ServerUser.CreateNew("ManicTime", "gone", "gone", "Gone").Delete(), CancellationToken.None);
        await db.SaveAsync(ServerUser.CreateNew("ManicTime", "user", "user", "User"), CancellationToken.None);

        var admin = await GetAsync(server, "admin");
        var none = await GetAsync(server, null);

        Assert.Equal("admin:" + string.Join(",", Enum.GetValues<Operation>()), await admin.Content.ReadAsStringAsync());
        Assert.Equal("user:", await (await GetAsync(server, "user")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal("Basic", none.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(server, "nobody")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(server, "gone")).StatusCode);
    }
}
