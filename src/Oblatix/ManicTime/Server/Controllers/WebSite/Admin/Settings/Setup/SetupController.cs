/*
 * Backs the admin setup page at ui-api/setup, and each action first asserts the CreateSetup
 * operation. The stored deployment content comes from a global settings snapshot. It is returned
 * for editing, used to check the tracker's client account, and sent back as a downloadable JSON
 * settings file. Under ManicTime authentication the account check looks in the user database.
 * Under any other authentication it validates Windows credentials against the local machine or a
 * domain.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        cck.yok(deployment, true);
        return deployment;
    }

    [Authorize]
    [HttpGet]
    [HttpPost]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, [FromForm] string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            if (settingsSnapshot.AuthenticationType() == "ManicTime")
            {
                // The lookup key is the lowercased username, so "Bob" and "bob" find the same
                // ManicTime user.
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;

                // If every match has a LockSecret, the result is Locked. If more than one match
                // has none, SingleOrDefault throws and the catch returns Invalid.
                var unlockedUser = users.SingleOrDefault(u => u.LockSecret == null);
                return unlockedUser == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
            }

            var usernameParts = clientUsername.Split('\\', StringSplitOptions.None);
            if (usernameParts.Length != 2)
                return ClientValidStatus.Invalid;

            // When no new password is sent, the server password stored in the deployment is
            // checked instead. If there is no deployment or server section, null is checked.
            if (!updateClientPassword)
            {
                var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                cck.yok(deployment, false);
                clientPassword = deployment?.Server?.Password;
            }

            return CheckWindowsUser(usernameParts[0], usernameParts[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // These headers make the browser save the response as ManicTimeTrackerSettings.json rather
        // than show it.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // Missing deployment and server sections are created, so the file always has a server URL.
        // That URL falls back to this request's scheme and host.
        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = deployment.Server ??= new ClientSettingsServerDto();
        server.Url ??= $"{Request.Scheme}://{Request.Host}";
        // Every downloaded file gets _override set to "forbid", whatever the stored content holds.
        deployment._override = "forbid";

        // Written as indented camelCase JSON, and null properties are left out.
        return Json(deployment, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string password)
    {
        // A domain that matches this machine's name, ignoring case, is checked against local
        // accounts; any other name is checked against that domain. Errors are logged and give
        // false.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string ServerUrl { get; set; }
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }
    public string LogOnAs { get; set; }
    public string ClientUsername { get; set; }
    public string ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
