using System.Net.Mail;
using Oblatix.ManicTime.Shared.Users.Roles;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the built-in user type, a Windows account, or a directory source.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    /// <summary>
    /// Default interface members: a source that does not declare these gives null, and Role gives
    /// the plain user role.
    /// </summary>
    string? Email => null;

    string? FirstName => null;

    string? LastName => null;

    string? Company => null;

    string? Department => null;

    string? BusinessUnit => null;

    string? Notes => null;

    string Role => UserRole.User;

    /// <summary>
    /// Only the exact, case-sensitive values Windows and Ldap map to those types; any other
    /// UserType, ManicTime included, is Builtin.
    /// </summary>
    AccountType AccessType => UserType switch
    {
        "Windows" => AccountType.Windows,
        "Ldap" => AccountType.Ldap,
        _ => AccountType.Builtin
    };

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email);

public enum AccountType
{
    Builtin,
    Windows,
    Ldap
}

/// <summary>
/// One row of the [User] table.
/// </summary>
public record UserDatabaseData : IUserSource
{
    /// <summary>
    /// 0 means not yet stored: WriteUserAsync inserts such a row and takes the new id.
    /// </summary>
    public int UserId { get; init; }
    /// <summary>
    /// The built-in user type, so AccessType derives as Builtin unless changed.
    /// </summary>
    public string UserType { get; init; } = "ManicTime";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string Role { get; init; } = UserRole.User;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Company { get; init; }
    public string? Department { get; init; }
    public string? BusinessUnit { get; init; }
    public string? Notes { get; init; }
    public string? JobTitle { get; init; }
    public string? Phone { get; init; }
    public string? MobilePhone { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? SecurityStamp { get; init; }
    public string? MailError { get; init; }
    public DateTime? MailErrorAt { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Archived { get; init; }
    /// <summary>
    /// Deleted rows stay in the table; reads skip them unless IncludeMarkedAsDeleted is set.
    /// </summary>
    public bool Deleted { get; init; }

    /// <summary>
    /// Answers at once from the stored columns.
    /// </summary>
    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Email));
}

/// <summary>
/// A [User] row as the directory sync writes it.
/// </summary>
public record User : UserDatabaseData
{
    public User()
    {
    }

    /// <summary>
    /// Copies every column of the given row.
    /// </summary>
    private User(UserDatabaseData data) : base(data)
    {
    }

    /// <summary>
    /// A stored row is copied whole. Any other source gives only profile fields, and secrets, team
    /// and flags keep their defaults. UserId, Role and DisplayName come only from a UserSource;
    /// otherwise they are 0, the plain user role and the username. UserId 0 makes a later save
    /// insert.
    /// </summary>
    public static User FromUserDatabaseData(IUserSource source) => source is UserDatabaseData data
        ? new User(data)
        : new User
        {
            UserId = (source as UserSource)?.UserId ?? 0,
            Role = (source as UserSource)?.Role ?? UserRole.User,
            DisplayName = (source as UserSource)?.DisplayName ?? source.Username,
            UserType = source.UserType,
            UserKey = source.UserKey,
            Username = source.Username,
            Email = source.Email,
            FirstName = source.FirstName,
            LastName = source.LastName,
            Company = source.Company,
            Department = source.Department,
            BusinessUnit = source.BusinessUnit,
            Notes = source.Notes
        };
}

/// <summary>
/// A user as found in a directory or made from a stored user, with the account type it has there.
/// </summary>
public record UserSource(string Username, string? FirstName, string? LastName, string? Email, string Role, string? Company, string? Department, string? BusinessUnit, string? Notes) : IUserSource
{
    /// <summary>
    /// Declared here, so it replaces the AccessType derived from UserType: a UserSource is Windows
    /// unless set, whatever its UserType.
    /// </summary>
    public AccountType AccessType { get; init; } = AccountType.Windows;
    public int UserId { get; init; }
    public string UserType { get; init; } = "Windows";
    public string UserKey { get; init; } = "";
    public string? DisplayName { get; init; }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Email));
}

/// <summary>
/// A stored user. Every change gives a new copy, which IUserDatabase.SaveAsync stores.
/// </summary>
public record ServerUser : UserDatabaseData
{
    public ServerUser()
    {
    }

    /// <summary>
    /// Fills only id, key, type, username and Deleted; every other column keeps its default.
    /// </summary>
    public ServerUser(int userId, string sid, (string UserType, string Username) split, bool deleted)
    {
        UserId = userId;
        UserKey = sid;
        UserType = split.UserType;
        Username = split.Username;
        Deleted = deleted;
    }

    private ServerUser(UserDatabaseData data) : base(data)
    {
    }

    public string Name => DisplayName;

    /// <summary>
    /// The part of a "DOMAIN\name" username before the backslash.
    /// </summary>
    public string? Domain => Username.Contains('\\') ? Username[..Username.IndexOf('\\')] : null;

    /// <summary>
    /// The cast is needed to reach the interface's AccessType derived from UserType; the record
    /// declares none of its own.
    /// </summary>
    public AccountType AccessMethod => ((IUserSource)this).AccessType;

    public string Sid => UserKey;

    /// <summary>
    /// Returns the same instance when it already is a ServerUser; otherwise copies the row.
    /// </summary>
    public static ServerUser FromUserDatabaseData(UserDatabaseData data) => data as ServerUser ?? new ServerUser(data);

    /// <summary>
    /// UserId stays 0, so saving the result inserts a new row.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email = null,
        string? department = null, string? jobTitle = null, string? phone = null, string? mobilePhone = null,
        string? lockSecret = null, string role = UserRole.User, string? securityStamp = null) => new()
    {
        UserType = userType,
        UserKey = userKey,
        Username = username,
        DisplayName = displayName,
        Email = email,
        Department = department,
        JobTitle = jobTitle,
        Phone = phone,
        MobilePhone = mobilePhone,
        LockSecret = lockSecret,
        Role = role,
        SecurityStamp = securityStamp
    };

    /// <summary>
    /// A null email keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string? email = null) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email ?? Email };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// Same change as Archive; Deleted is left as it is.
    /// </summary>
    public ServerUser Deactivate() => Archive();

    /// <summary>
    /// Only marks the row; it stays in the table until UserDatabase.DeleteAsync removes it.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// A locked user has no password until it is unlocked with the lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

    /// <summary>
    /// Clears the lock secret and sets all three credentials together; reset secret and date are
    /// left as they are.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// The current password is left as it is until ResetPassword replaces it.
    /// </summary>
    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Clears the reset secret and date first, so a completed reset leaves no reset secret behind.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Same as ResetPassword; a lock secret is left as it is.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Local time from DateTime.Now, not UTC.
    /// </summary>
    public ServerUser SetMailError(string mailError) => this with { MailError = mailError, MailErrorAt = DateTime.Now };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    /// <summary>
    /// The user as stored now.
    /// </summary>
    public async Task<ServerUser> RefreshAsync() => (await new UserDatabase().GetAsync(UserId, CancellationToken.None).ConfigureAwait(false))!;

    /// <summary>
    /// A Windows user is the stored user of its type and key.
    /// </summary>
    public static bool operator ==(Server.Users.WindowsUser? windowsUser, ServerUser? serverUser) =>
        windowsUser is not null && serverUser is not null && windowsUser.UserType == serverUser.UserType && windowsUser.UserKey == serverUser.UserKey;

    /// <summary>
    /// Mirrors ==, which is false when either side is null, so null != null is true.
    /// </summary>
    public static bool operator !=(Server.Users.WindowsUser? windowsUser, ServerUser? serverUser) => !(windowsUser == serverUser);

    /// <summary>
    /// AccessType carries the value derived from UserType, so Ldap and built-in users do not take
    /// the UserSource default of Windows.
    /// </summary>
    public UserSource MakeUserSource() => new(Username, FirstName, LastName, Email, Role, Company, Department, BusinessUnit, Notes)
    {
        AccessType = AccessMethod,
        UserId = UserId,
        UserType = UserType,
        UserKey = UserKey,
        DisplayName = DisplayName
    };
}

/// <summary>
/// A user of the built-in user type; the username is an email address and its lower case is the key.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => "ManicTime";
    public string UserKey => Username?.ToLowerInvariant() ?? "";
    public string Username { get; }
    /// <summary>
    /// Nothing here checks that the username is a mail address; ValidateEmail does that on request.
    /// </summary>
    public string? Email => Username;
    public string? DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    /// <summary>
    /// Set only by an initializer; the constructor does not take it.
    /// </summary>
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    /// <summary>
    /// Falls back to the username when no display name was given.
    /// </summary>
    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName ?? Username, Email));
}

/// <summary>
/// Existed is false for a user that was just created.
/// </summary>
public record GetOrCreateUserResult(ServerUser User, bool Existed)
{
    public ServerUser ServerUser => User;
}

public enum ServerUserOperation
{
    View,
    Edit
}

public record UserTypeAndKey(string UserType, string UserKey)
{
    /// <summary>
    /// Example: "Windows" and "key1" give "Windows:key1"; a colon inside either part is not
    /// escaped.
    /// </summary>
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

public class UserNotFoundException : Exception
{
    public UserNotFoundException() : base("User not found.")
    {
    }
}

public class WindowsAccountNotUnique : Exception
{
    public WindowsAccountNotUnique(string message) : base(message)
    {
    }
}

public class WindowsAccountNotInAdGroup : Exception
{
    public WindowsAccountNotInAdGroup(string message) : base(message)
    {
    }
}

public class WindowsAccountNotFound : Exception
{
    public WindowsAccountNotFound(string message) : base(message)
    {
    }
}
