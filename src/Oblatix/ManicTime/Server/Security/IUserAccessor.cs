using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserAccessor
{
    /// <summary>
    /// The user of the current lifetime scope, set by UserContextScopeFactory.
    /// </summary>
    ServerUser User { get; }
}
