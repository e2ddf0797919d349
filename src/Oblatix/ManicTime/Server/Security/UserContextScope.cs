using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web.Security;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    UserContextScope Create(UserContext userContext);
}

/// <summary>
/// Owns the child scope; Dispose ends it together with every per-scope instance resolved from it.
/// </summary>
public sealed class UserContextScope : IDisposable
{
    private readonly ILifetimeScope _scope;

    public UserContextScope(ILifetimeScope scope)
    {
        _scope = scope;
        ServiceProvider = new AutofacServiceProvider(scope);
    }

    public IServiceProvider ServiceProvider { get; }

    public void Dispose() => _scope.Dispose();
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    private readonly ILifetimeScope _lifetimeScope;

    public UserContextScopeFactory(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public UserContextScope Create(UserContext userContext)
    {
        // The user context is registered only in this child scope, not in the parent.
        var scope = _lifetimeScope.BeginLifetimeScope(builder => builder.RegisterInstance(userContext));
        // Set before the scope is handed out, so every service resolved in it sees this user and
        // token; both accessors are per scope, so these are the instances later resolves return.
        scope.Resolve<UserAccessor>().User = userContext.User;
        scope.Resolve<AuthorizationTokenAccessor>().Token = userContext.Token;
        // The caller owns the returned scope and must dispose it.
        return new UserContextScope(scope);
    }
}
