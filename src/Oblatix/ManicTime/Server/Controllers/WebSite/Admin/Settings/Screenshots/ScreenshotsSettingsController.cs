/*
 * Serves the admin screenshot settings at ui-api/screenshotsSettings, and both actions first
 * assert the EditScreenshotsSettings operation. Reads take a fresh snapshot of the global app
 * settings. Writes open a global-scope updater, change it and commit it. Under OpenIdConnect
 * authentication the read returns only the enabled flag, and the save changes nothing.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Authorize]
[Route("ui-api/screenshotsSettings")]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _appSettingsSnapshot = appSettingsSnapshot;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotSettings = settingsSnapshot.GetScreenshotsSettings();
        // Under OpenIdConnect, Dir and KeepDays are not filled in, so they reach the client as
        // null.
        return settingsSnapshot.AuthenticationType() != "OpenIdConnect" ? new ScreenshotsSettingsViewModel()
        {
            Enabled = screenshotSettings.Enabled,
            KeepDays = screenshotSettings.KeepDays,
            Dir = screenshotSettings.Dir
        } : new ScreenshotsSettingsViewModel() { Enabled = screenshotSettings.Enabled };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        // This check reads the injected snapshot, while the GET builds a new one with GetSnapshot.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            // Enabling writes a whole new ScreenshotsSettings. Disabling only sets the flag and
            // ignores path, isPathDefault and daysLimitValue.
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // A default path is stored as null, and a null daysLimitValue is passed through as
                // it is.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
                await updater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync(CancellationToken.None);
            }
        }
    }
}

/// <summary>
/// Dir and KeepDays are null whenever the GET runs under OpenIdConnect.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string Dir { get; set; }
    public int? KeepDays { get; set; }
}
