// Stand-in for the sign-in service, which is not rebuilt here: HTTP Basic authentication where the user
// name names an existing, not deleted user of the user store. The password is NOT checked.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;

namespace Server.Stubs;

/// <summary>
/// Signs the request in as the named user: IUserAccessor.User is that user, and the request's
/// AuthorizationToken grants every operation to an administrator and none to others (team managers get
/// their rights over their members from TeamMembersChecker). Without credentials the request is
/// challenged with 401.
/// </summary>
public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Basic";

    public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter == null)
            return AuthenticateResult.NoResult();

        string username;
        try
        {
            username = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2)[0];
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        var users = await Context.RequestServices.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, Context.RequestAborted);
        var user = users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        if (user == null)
            return AuthenticateResult.Fail("Unknown user.");

        Context.RequestServices.GetRequiredService<UserAccessor>().User = user;
        Context.RequestServices.GetRequiredService<AuthorizationTokenAccessor>().Token =
            new AuthorizationToken(user.Role == UserRole.Admin ? Enum.GetValues<Operation>() : []);
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.Role, user.Role)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"Server\"";
        return base.HandleChallengeAsync(properties);
    }
}
