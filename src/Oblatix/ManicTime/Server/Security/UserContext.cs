using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Work for one user in a child scope of the container whose IUserAccessor and
/// IAuthorizationTokenAccessor give that user and token.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);
