/*
 * Keeps server accounts consistent with a Windows directory and removes accounts. Directory sync
 * runs in two passes. The first compares each Windows or LDAP account with what the directory
 * finder returns and collects proposed changes. The second applies each change to the builtin
 * account with the same email, unless seat licensing or a locked builtin user blocks the rename.
 * Duplicate handling groups Windows accounts by email, keeps a primary and a filtered set of
 * secondaries, and rewrites each kept account through RenameUserAsync, which also notifies group
 * members.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	#region Constructor and properties

	private readonly IUserDatabase _userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly TeamDatabase _teamDatabase;
	private readonly LeaveService _leaveService;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly IWindowsUserFinder _windowsUserFinder;
	private readonly ITimelineService _timelineService;
	private readonly PasswordHasher _passwordHasher;
	private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ILogger<UserService> _logger;
	private readonly TokenGenerator _tokenGenerator;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly NotificationService _notificationService;
	private readonly TagCombinationListDatabase _tagCombinationListDatabase;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
	private readonly TimeProvider _timeProvider;
	/// <summary>
	/// Resolved from the service provider in the constructor rather than injected directly. A
	/// License.ConcurrentSeats value of int.MaxValue is treated as unlimited, and any smaller value
	/// restricts renaming of users that are active or exist.
	/// </summary>
	private readonly LicenseProvider2 _licenseReader;

	/// <summary>
	/// Constant for this implementation: editing is always reported as allowed.
	/// </summary>
	public bool CanEditUsers => true;

	public UserService(
			IUserDatabase userDatabase,
			ServerRoleDatabase serverRoleDatabase,
			TeamDatabase teamDatabase,
			LeaveService leaveService,
			LeaveTypeDatabase leaveTypeDatabase,
			IWindowsUserFinder windowsUserFinder,
			ITimelineService timelineService,
			PasswordHasher passwordHasher,
			ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
			GlobalAppSettings globalAppSettings,
			ILogger<UserService> logger,
			TokenGenerator tokenGenerator,
			IUserContextScopeFactory userContextScopeFactory,
			IMultitenancySettings multitenancySettings,
			NotificationService notificationService,
			IServiceProvider serviceProvider,
			TagCombinationListDatabase tagCombinationListDatabase,
			AnnualLeaveDatabase annualLeaveDatabase,
			AssignmentUpdaterFactory assignmentUpdaterFactory,
			TimeProvider timeProvider
		)
	{
		_userDatabase = userDatabase;
		_serverRoleDatabase = serverRoleDatabase;
		_teamDatabase = teamDatabase;
		_leaveService = leaveService;
		_leaveTypeDatabase = leaveTypeDatabase;
		_windowsUserFinder = windowsUserFinder;
		_timelineService = timelineService;
		_passwordHasher = passwordHasher;
		_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
		_globalAppSettings = globalAppSettings;
		_logger = logger;
		_tokenGenerator = tokenGenerator;
		_userContextScopeFactory = userContextScopeFactory;
		_multitenancySettings = multitenancySettings;
		_notificationService = notificationService;
		_tagCombinationListDatabase = tagCombinationListDatabase;
		_annualLeaveDatabase = annualLeaveDatabase;
		_assignmentUpdaterFactory = assignmentUpdaterFactory;
		_timeProvider = timeProvider;
		// GetRequiredService throws when LicenseProvider2 is not registered, so construction fails
		// instead of leaving the field unset.
		_licenseReader = serviceProvider.GetRequiredService<LicenseProvider2>();
	}

	#endregion


	#region Methods

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		var user = await _userDatabase.GetAsync(userId, cancellationToken);
		var userName = user?.Username;
		var userEmail = user?.Email;
		// Throws before anything is deleted when no user has this ID, so user is non-null for the
		// rest of the method.
		var userRoleName = user == null ? throw new InvalidOperationException($"Impossible to delete, non-existent user with ID {userId}.") : user.Role;
		await _userDatabase.DeleteAsync(user, userRoleName, cancellationToken);
		// userEmail was read from this same object before the delete, so a notification goes out
		// only when the delete call leaves user.Email different from that captured value.
		if (userEmail != user.Email)
		{
			await _notificationService.SendNotificationToGroupMembersAsync([user], TenantNotifications.UserUpdateCollectionNotification, cancellationToken);
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var serverUsers = users.ToList();
		List<IUserSource> updates = [];
		_logger.LogInformation("Found {UserCount} users", serverUsers.Count);
		foreach (var serverUser in serverUsers)
		{
			if (serverUser.AccessMethod == AccountType.Windows)
			{
				// The lookup uses the bare login, so "DOMAIN\alice" is searched as "alice".
				IUserSource? userSource = _windowsUserFinder.FindDomainUserLogin(RemoveDomainName(serverUser.Username));
				if (userSource != null)
				{
					var emailAddress = userSource?.Email;
					// Queues a change only when both the directory email and the stored email are
					// non-blank and differ ignoring case. The queued entry takes names and
					// organisation fields from the directory but keeps the server's own email and
					// role.
					if (!string.IsNullOrWhiteSpace(emailAddress) && !string.Equals(serverUser.Email, emailAddress, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(serverUser.Email))
					{
						updates.Add(new UserSource(userSource!.Username, userSource.FirstName, userSource.LastName, serverUser.Email, serverUser.Role, userSource.Company, userSource.Department, userSource.BusinessUnit, userSource.Notes));
					}
					// A matched Windows account skips the LDAP check. An unmatched one falls
					// through, but its access method is Windows, so the LDAP branch does not apply
					// to it.
					continue;
				}
			}
			if (serverUser.AccessMethod == AccountType.Ldap)
			{
				// LDAP accounts are looked up by their email, and a change is queued only when the
				// directory username differs ignoring case, so each queued entry is a rename.
				var ldapUser = _windowsUserFinder.FindWindowsUserByLdapAccount(serverUser.Email);
				if (ldapUser != null && !string.Equals(serverUser.Username, ldapUser.Username, StringComparison.OrdinalIgnoreCase))
				{
					updates.Add(new UserSource(ldapUser.Username, ldapUser.FirstName, ldapUser.LastName, serverUser.Email, serverUser.Role, ldapUser.Company, ldapUser.Department, ldapUser.BusinessUnit, ldapUser.Notes));
				}
			}
		}
		foreach (var update in updates)
		{
			// With limited seats (any value below int.MaxValue), a user that is active or exists
			// is left alone, and only inactive or missing ones may be renamed. With unlimited
			// seats this check does not block anything.
			if (_licenseReader.License.ConcurrentSeats < int.MaxValue && !(await _userDatabase.IsUserInactiveOrNonExistentAsync(update.Username, update.Role, update.AccessType, cancellationToken)))
			{
				_logger.LogInformation("User '{Username}' will not be updated by Windows AD sync. Renaming user is not supported when there is a limited number of Concurrent Seats.", update.Username);
			}
			else if (await _userDatabase.IsUsernameOccupiedByLockedBuiltinUserAsync(update.Username, cancellationToken))
			{
				_logger.LogInformation("User '{Username}' will not be updated by Windows AD sync. There is a locked user with the same username.", update.Username);
			}
			else
			{
				// The write target is the builtin account holding the update's email, not the
				// account that produced the update.
				var userData = await _userDatabase.GetAsync(update.Email, AccountType.Builtin, cancellationToken);
				// The write is skipped when no builtin account has that email, or when the one found
				// already matches every synced field, so unchanged users cause no database write and
				// no log entry.
				var isUnchanged = userData is User user && user.Role == update.Role && user.FirstName == update.FirstName && user.LastName == update.LastName && user.Username == update.Username && user.Department == update.Department && user.Notes == update.Notes && user.BusinessUnit == update.BusinessUnit && user.Company == update.Company;
				if (userData != null && !isUnchanged)
				{
					// Copies the stored record with only the synced fields replaced, so Email and
					// all other fields stay as stored.
					userData = User.FromUserDatabaseData(userData!) with
					{
						Role = update.Role,
						FirstName = update.FirstName,
						LastName = update.LastName,
						Username = update.Username,
						Department = update.Department,
						Notes = update.Notes,
						BusinessUnit = update.BusinessUnit,
						Company = update.Company
					};
					await _userDatabase.WriteUserAsync(userData, cancellationToken);
					_logger.LogInformation("User '{Username}' updated", update.Username);
				}
			}
		}
		// Keeps only the text after the first backslash, and names without one pass through
		// unchanged.
		static string RemoveDomainName(string domainUsername)
		{
			var separatorIndex = domainUsername.IndexOf('\\');
			if (separatorIndex == -1)
			{
				return domainUsername;
			}
			return domainUsername[(separatorIndex + 1)..];
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		var allServerRoles = await _serverRoleDatabase.GetAllAsync(cancellationToken);
		var userRoleService = new UserRoleService(allServerRoles);
		// Seeded with every existing username and compared ignoring case, so a secondary whose
		// username already exists anywhere needs a database check before it is kept.
		var takenUsernames = new HashSet<string>((await _userDatabase.GetAllAsync(cancellationToken: cancellationToken)).AsEnumerable().Select((ServerUser u) => u.Username), StringComparer.OrdinalIgnoreCase);
		List<UserSource> accountsToKeep = [];
		_logger.LogInformation("Renaming Windows users with multiple accounts...");
		// Grouping by email ignores case, but the email and username comparisons inside the loop
		// use ordinal ==, so values that differ only by case count as different there.
		foreach (var group in (await _userDatabase.GetAllAsync(AccountType.Windows, cancellationToken)).GroupBy((ServerUser u) => u.Email, StringComparer.OrdinalIgnoreCase))
		{
			var admin = group.FirstOrDefault(userRoleService.IsAdmin)?.MakeUserSource();
			var powerUser = group.FirstOrDefault(userRoleService.IsPowerUser)?.MakeUserSource();
			var firstAccount = group.FirstOrDefault()?.MakeUserSource();
			// The primary is the first admin, else the first power user, else the first account.
			// For a group [bob (user), bob2 (admin)], bob2 becomes primary while firstAccount
			// stays bob.
			var primaryAccount = admin ?? powerUser ?? firstAccount;
			bool keepPrimary;
			if (primaryAccount != null)
			{
				// With unlimited seats the primary is kept outright. Otherwise it is kept only if
				// inactive or missing, and when it is not kept the group is logged as an error and
				// its secondaries are never examined.
				if (_licenseReader.License.ConcurrentSeats == int.MaxValue)
				{
					takenUsernames.Add(primaryAccount.Username);
					keepPrimary = true;
				}
				else
				{
					keepPrimary = await _userDatabase.IsUserInactiveOrNonExistentAsync(primaryAccount.Username, primaryAccount.Role, primaryAccount.AccessType, cancellationToken);
				}
			}
			else
			{
				keepPrimary = false;
			}
			if (keepPrimary)
			{
				accountsToKeep.Add(primaryAccount);
				_logger.LogInformation("   primary account: {Username}", primaryAccount!.Username);
				bool keepSecondary;
				foreach (var account in group)
				{
					// Skips the primary itself, matched by exact username.
					if (!(account.Username != primaryAccount.Username))
					{
						continue;
					}
					var source = account.MakeUserSource();
					// Let A mean the account is an admin, and E and U mean its email and username
					// equal firstAccount's. When A, E and U all hold, the account is dropped. When
					// A and E hold but U does not, it is kept. Otherwise it is kept if E and U
					// both hold or its username is not yet taken, and else only if inactive or
					// missing. In the bob example, bob is not an admin and matches firstAccount,
					// so it is kept.
					if (!userRoleService.IsAdmin(account) || !(firstAccount?.Email == account.Email) || !(firstAccount.Username == source.Username))
					{
						if (!userRoleService.IsAdmin(account) || !(firstAccount?.Email == account.Email) || !(firstAccount.Username != source.Username))
						{
							if ((firstAccount?.Email == account.Email && firstAccount.Username == source.Username) || (takenUsernames != null && !takenUsernames.Contains(source.Username)))
							{
								// Claiming the username means a later secondary in any group with
								// the same name must pass the database check.
								takenUsernames.Add(source.Username);
								keepSecondary = true;
							}
							else
							{
								keepSecondary = await _userDatabase.IsUserInactiveOrNonExistentAsync(source.Username, source.Role, AccountType.Windows, cancellationToken);
							}
						}
						else
						{
							keepSecondary = true;
						}
					}
					else
					{
						keepSecondary = false;
					}
					if (keepSecondary)
					{
						accountsToKeep.Add(source);
						_logger.LogInformation("   secondary account: {Username}", source.Username);
					}
					else
					{
						_logger.LogWarning("   skipped secondary account (username is taken): {Username}", source.Username);
					}
				}
			}
			else
			{
				_logger.LogError("   no accounts for {Email}", group.Key);
			}
		}
		if (accountsToKeep.Count > 0)
		{
			_logger.LogInformation("Updating the users with multiple accounts to the new usernames...");
			// Windows accounts are written before LDAP ones. Each is passed its own email, so the
			// write re-saves the selected data and triggers a notification.
			foreach (var windowsAccount in accountsToKeep.Where((UserSource u) => u.AccessType == AccountType.Windows))
			{
				await RenameUserAsync(windowsAccount, windowsAccount.Email, cancellationToken);
			}
			foreach (var ldapAccount in accountsToKeep.Where((UserSource u) => u.AccessType == AccountType.Ldap))
			{
				// LDAP entries are re-read from the database by username, and any no longer found
				// are skipped.
				if (await _userDatabase.GetAsync(ldapAccount.Username, AccountType.Ldap, cancellationToken) is UserDatabaseData user)
				{
					await RenameUserAsync(user, ldapAccount.Email, cancellationToken);
				}
			}
		}
		_logger.LogInformation("Completed the renames.");
	}

	private async Task RenameUserAsync(IUserSource user, string originalEmail, CancellationToken cancellationToken)
	{
		// Email is replaced with originalEmail before the write. The notification uses the record
		// returned by WriteUserAsync rather than the input.
		var userData = User.FromUserDatabaseData(user);
		userData = userData with
		{
			Email = originalEmail
		};
		var newUser = ServerUser.FromUserDatabaseData(await _userDatabase.WriteUserAsync(userData, cancellationToken));
		await _notificationService.SendNotificationToGroupMembersAsync([newUser], TenantNotifications.UserUpdateCollectionNotification, cancellationToken);
	}

	private readonly AsyncLockWithKey _getOrCreateUserLock = new(autoCompleteScheduledCountCall: true);

	#endregion
}
