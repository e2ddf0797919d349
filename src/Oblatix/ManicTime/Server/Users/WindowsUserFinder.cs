/*
 * Resolves Windows accounts through security identifiers and directory services. Find and
 * FindBySecurityId both go through FindByIdentityReference, which translates to an account name
 * and builds a WindowsUser wired to GetUserDetailsAsync, so details are looked up by SID on
 * demand. GetUserDetailsAsync tries the local machine before the domain. FindDomainUserLogin and
 * FindWindowsUserByLdapAccount query the domain and map the principal to a UserSource that carries
 * directory attributes.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>
    /// Search by Windows username.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        // A bare name gets the machine's NetBIOS domain prepended. A name already containing a
        // backslash or @ is used as given.
        var usernameWithCompletedDomain = username.Contains('\\') || username.Contains('@') ? username :
            SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;

        var ntAccount = new NTAccount(usernameWithCompletedDomain);
        try
        {
            // Translating to a SID and back means the returned username comes from the reverse
            // translation, not from the text passed in.
            return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            // Translation failures, including an unmapped account, derive from SystemException and
            // become null.
            return null;
        }
    }

    /// <summary>
    /// Search by Windows security id.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
        => FindByIdentityReference(new SecurityIdentifier(securityIdentifier));

    /// <summary>
    /// Runs the blocking directory queries on the thread pool. The machine context is tried first,
    /// and the domain only if the machine gives no name. The queries take no token, so cancellation
    /// is checked around each one. A cancellation thrown there is caught and logged below, so a
    /// running lookup ends with null rather than a cancelled task.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            try
            {
                var contextTypes = new[]
                {
                    ContextType.Machine, ContextType.Domain
                };

                foreach (var contextType in contextTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var userDetails = GetUserDetails(securityIdentifier, contextType);

                    cancellationToken.ThrowIfCancellationRequested();

                    if (userDetails?.Name != null)
                    {
                        return userDetails;
                    }
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }

            return null;
        }, cancellationToken);

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            // Any exception from a context is logged and yields null, which lets the caller move
            // on to the next context.
            using var context = new PrincipalContext(contextType);
            using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);
            if (userPrincipal != null)
            {
                // DisplayName falls back to the principal's name, so the name is null only when
                // both are null.
                var fullName = userPrincipal.DisplayName ?? userPrincipal.Name;
                return new UserDetails(fullName, userPrincipal.EmailAddress);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    /// <summary>
    /// Search the domain by login name (without the domain).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public IUserSource? FindDomainUserLogin(string login)
    {
        // Unlike the detail lookups, directory exceptions here propagate to the caller.
        using var context = new PrincipalContext(ContextType.Domain);
        return ToUserSource(UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, login));
    }

    /// <summary>
    /// Search the domain by email address.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public UserSource? FindWindowsUserByLdapAccount(string? email)
    {
        using var context = new PrincipalContext(ContextType.Domain);
        // The query-by-example principal matches on email address, and only the first match is
        // used.
        using var searcher = new PrincipalSearcher(new UserPrincipal(context) { EmailAddress = email });
        return ToUserSource(searcher.FindOne() as UserPrincipal);
    }

    [SupportedOSPlatform("windows")]
    private static UserSource? ToUserSource(UserPrincipal? principal)
    {
        if (principal == null)
            return null;
        var entry = principal.GetUnderlyingObject() as System.DirectoryServices.DirectoryEntry;
        // Reads a directory attribute as a string. It gives null when the entry, the attribute or
        // a string value is absent.
        string? Property(string name) => entry?.Properties[name]?.Value as string;
        // Every principal found is mapped with the plain User role.
        return new UserSource(principal.SamAccountName, principal.GivenName, principal.Surname, principal.EmailAddress, UserRole.User,
            Property("company"), Property("department"), Property("division"), Property("info"))
        {
            UserKey = principal.Sid?.ToString() ?? "",
            DisplayName = principal.DisplayName ?? principal.Name
        };
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // Only an identity that maps to an account produces a user; IdentityNotMappedException
            // becomes null, while other errors propagate.
            var ntAccount = identityReference.Translate(typeof(NTAccount));
            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
