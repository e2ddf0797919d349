namespace Oblatix.ManicTime.Shared.Users.Roles;

/// <summary>
/// A user's role as stored in [User].Role; a server role of the same name gives it too.
/// </summary>
public static class UserRole
{
    public const string Admin = "Admin";
    public const string PowerUser = "PowerUser";
    public const string User = "User";
}
