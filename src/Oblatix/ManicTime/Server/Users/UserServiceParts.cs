using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    IUserSource? FindDomainUserLogin(string login);

    UserSource? FindWindowsUserByLdapAccount(string? email);
}

/// <summary>
/// PBKDF2 (HMAC-SHA256) with a random salt; the text holds the iteration count, salt and hash.
/// </summary>
public class PasswordHasher
{
    private const int Iterations = 100_000;

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA256, Iterations, 32);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }
}

/// <summary>
/// Random URL-safe tokens of 32 bytes.
/// </summary>
public class TokenGenerator
{
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// What the current user may do to a user: nothing to a deleted user; View to every other; Edit to
/// oneself, and to others when the authentication is the built-in type and the user count is below the
/// licence limit.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;
        operations.Add(ServerUserOperation.View);
        if (user.UserId == _currentUserId || (_authenticationType == "ManicTime" && _isUserCountBelowLicenseLimit))
            operations.Add(ServerUserOperation.Edit);
        return operations;
    }
}

/// <summary>
/// The operations of many users, one by one; GetAllowedOperations and Build are one method.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userAllowedOperationsBuilder;

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
    {
        _userAllowedOperationsBuilder = userAllowedOperationsBuilder;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => _userAllowedOperationsBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}

/// <summary>
/// Team managers and explicit rights. The container sets Shared.
/// </summary>
public class Permissions
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;

    public Permissions(TeamDatabase teamDatabase, IUserDatabase userDatabase)
    {
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
    }

    public static Permissions Shared { get; set; } = null!;

    /// <summary>
    /// For each team manager (by user id), the usernames of the other members of the teams they manage.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, string[]>> GetEffectiveManagerGroupMembershipAsync()
    {
        var usernames = (await _userDatabase.GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u.Username);
        var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
        return teams.SelectMany(t => t.Members.Where(m => m.IsManager).Select(manager => (manager.UserId, Members: t.Members.Where(m => m.UserId != manager.UserId))))
            .GroupBy(a => a.UserId)
            .ToDictionary(g => g.Key, g => g.SelectMany(a => a.Members).Select(m => usernames.GetValueOrDefault(m.UserId)).OfType<string>().Distinct().ToArray());
    }

    /// <summary>
    /// Users may do anything to themselves, and administrators to anyone.
    /// </summary>
    public async Task<bool> CurrentUserIsAllowedExplicitlyAsync(int userId, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken) =>
        userId == currentUserId || (await _userDatabase.GetAsync(currentUserId, cancellationToken).ConfigureAwait(false))?.Role == UserRole.Admin;
}

/// <summary>
/// System settings read from the server's settings; the container sets Current.
/// </summary>
public class SystemSettingsCache
{
    private readonly GlobalAppSettings _globalAppSettings;

    public SystemSettingsCache(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public static SystemSettingsCache Current { get; set; } = null!;

    public bool CombineUsersWithSameUsernameAcrossDomains => _globalAppSettings.GetSnapshot().Get<bool>("CombineUsersWithSameUsernameAcrossDomains");
}

public partial class UserService
{
    /// <summary>
    /// True when the account is known to the domain, but not as a user.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<bool> IsNotPartOfUsersGroup(System.DirectoryServices.AccountManagement.PrincipalContext context, ServerUser user) =>
        Task.FromResult(System.DirectoryServices.AccountManagement.Principal.FindByIdentity(context, user.Username) != null);
}
