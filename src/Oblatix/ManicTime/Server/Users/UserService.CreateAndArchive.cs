/*
 * Handles user lifecycle operations against the user database: changing a user's email, creating
 * ManicTime users, deactivating users, and checking whether an operation is permitted on a user.
 * Creation and the permission check both query the license limit through
 * IsUserCountBelowLicenseLimitAsync, so reaching that limit changes how new users are stored and
 * which operations are offered.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Roles;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.Extensions.Logging;
namespace Oblatix.ManicTime.Server.Users; 

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.ChangeUserEmailAsync");
        // SingleOrDefault yields null when no row matches and throws if more than one does.
        var previousServerUser =
            (await _userDatabase.GetAsync(cancellationToken: cancellationToken, query: UserDatabaseQuery.All.WithUserIds([userId]))
                .ConfigureAwait(false))
                .SingleOrDefault();

        if (previousServerUser == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // ManicTime users get the new email in both the first and last arguments, while Windows
        // users keep their username, display name and key. Any other type raises
        // UserNotFoundException rather than NotFoundException.
        var updatedUser = previousServerUser.UserType switch
        {
            "ManicTime" => previousServerUser.Update(email, previousServerUser.Name, email),
            "Windows" => previousServerUser.Update(previousServerUser.Username, previousServerUser.DisplayName, previousServerUser.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        // Users without a password skip this step. Those with one keep it and receive two freshly
        // generated, encrypted tokens.
        if (updatedUser.Password != null)
        {
            updatedUser = updatedUser.ResetPasswordHard(updatedUser.Password,
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
                TripleDesCipher.Encrypt(_tokenGenerator.Generate())
            );
        }

        // CancellationToken.None means this save ignores the caller's cancellation token, unlike
        // the lookup above.
        await _userDatabase.SaveAsync(updatedUser, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation($"User updated: {updatedUser.UserId},{updatedUser.UserKey},{updatedUser.Username}");
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.CreateUserAsync");
        // The cast throws InvalidCastException if the source is not a ManicTimeUser.
        var user = (ManicTimeUser)manicTimeUser;
        // Checks run in order, so an empty lock secret is rejected before the username or email is
        // examined.
        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var encryptedLockSecret = TripleDesCipher.Encrypt(user.LockSecret);

        var serverUser = ServerUser.CreateNew(
            userType: "ManicTime",
            userKey: user.UserKey,
            username: user.Username,
            displayName: user.DisplayName,
            department: null,
            jobTitle: null,
            phone: null,
            mobilePhone: null,
            lockSecret: encryptedLockSecret,
            role: UserRole.User,
            securityStamp: null
        );

        // The user is still saved when the limit is reached, but in the archived state instead of
        // being rejected.
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!isUserCountBelowLicenseLimit)
        {
            serverUser = serverUser.Archive();
        }

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ArchiveUser(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Matches on user type and key rather than id, so the caller's object only needs those two
        // values.
        var currentServerUserData = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Returns null when no stored user matches. Otherwise the stored user's current data is
        // deactivated, not the passed-in instance.
        var serverUserForUpdate = currentServerUserData.SingleOrDefault()?.Deactivate();

        if (serverUserForUpdate is null)
        {
            return null;
        }

        return await _userDatabase.SaveAsync(serverUserForUpdate, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> HasUserOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        var currentAuthenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // Allowed operations depend on the authentication type, who is acting, and whether the
        // license still has room.
        var usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            currentAuthenticationType,
            currentUserId,
            isUserCountBelowLicenseLimit
        ));

        return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
}
