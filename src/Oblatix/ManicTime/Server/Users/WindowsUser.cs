/*
 * Windows-account user source whose key is a security ID and whose username is the account name.
 * Extra details come from an optional delegate supplied at construction. GetUserDetailsAsync calls
 * that delegate with the key under a caller-given timeout.
 */
using System.Collections.Immutable;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Represents Windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    /// <summary>
    /// Optional lookup of name and email by SID; null means no details can be fetched.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    /// <summary>
    /// Name for the user source identifying the user.
    /// </summary>
    public string UserType { get; } = "Windows";

    /// <summary>
    /// Unique ID of the user from the user source.
    /// </summary>
    public string UserKey { get; }

    /// <summary>
    /// Name of the user.
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Creates an instance of user.
    /// </summary>
    public WindowsUser(
        string securityId,
        string username,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity is null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        // An identity without a user SID, such as an anonymous one, cannot supply a key.
        if (windowsIdentity.User == null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(
            windowsIdentity.User.ToString(),
            windowsIdentity.Name,
            getUserDetailsBySidAsync);
    }

    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutTokenSource = new CancellationTokenSource(timeout);
        // The delegate receives a token that is cancelled by the caller or when the timeout
        // elapses, whichever comes first. Both sources are disposed only after the awaited call
        // finishes.
        using var mergedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);
        // With no delegate the result is null rather than an exception. The timeout stops work
        // only if the delegate honors the token.
        return await (_getUserDetailsBySidAsync?.Invoke(UserKey, mergedTokenSource.Token) ?? Task.FromResult<UserDetails?>(null));
    }
}
