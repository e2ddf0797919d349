using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Web.Security;

/// <summary>
/// Until a user is signed in, the token authorizes nothing.
/// </summary>
public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token { get; set; } = AuthorizationToken.NotSet;
}
