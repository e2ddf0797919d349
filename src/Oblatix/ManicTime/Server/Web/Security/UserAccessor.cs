using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Web.Security;

/// <summary>
/// The signed-in user of a request or a user context; null until one is set.
/// </summary>
public class UserAccessor : IUserAccessor
{
    public ServerUser User { get; set; } = null!;
}
