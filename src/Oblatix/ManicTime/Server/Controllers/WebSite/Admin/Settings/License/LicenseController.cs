/*
 * Serves the admin license settings under ui-api/license. GET reads the current license, GET check
 * validates a candidate name and key without storing them, and POST stores either a license or a
 * trial. Each action first checks the caller's token for the EditSettings operation. The two GETs
 * answer a refused caller with null or with LicenseCheckResult.Null, while POST calls
 * AssertAuthorized instead. Reading goes through LicenseProvider2, checking through
 * LicenseDataProvider and writing through ClientLicenseUpdater, and all three are fetched from the
 * service provider at construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseDataProvider _licenseDataProvider;
        private readonly LicenseProvider2 _licenseReader;
        private readonly ClientLicenseUpdater _licenseWriter;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws when a type is not registered, so the controller cannot be
        /// built unless all three license services are available.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseProvider2>();
            _licenseWriter = serviceProvider.GetRequiredService<ClientLicenseUpdater>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // A caller without the permission gets a null result rather than an error.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return null;
            }

            var license = _licenseReader.Resolve();
            if (license == null)
            {
                return null;
            }

            // A key type equal to its default value is treated as a trial, and only the user count
            // from FreeUpgrade is returned, with no name, key or expiry.
            if (license.License.KeyType == default)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.FreeUpgrade.MaxUsers
                };
            }

            // The expiry date becomes a DateTime at midnight of that day through
            // TimeOnly.MinValue, and a missing date stays null.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.License.FirstPart,
                LicenseKey = license.License.SecondPart,
                FreeUpgradeExpirationDate = license.FreeUpgrade.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.FreeUpgrade.MaxUsers,
                LicenseKeyHash = license.FreeUpgrade.HolderName
            };
        }

        [Authorize]
        [HttpGet("check")]
        public LicenseCheckResult Check(string? licenseName, string? licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return LicenseCheckResult.Null;
            }
            try
            {
                // Both inputs are trimmed, so whitespace pasted around a name or key does not
                // change the lookup; null inputs stay null.
                var licenseInfo = _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());

                // The checks run in order: null info first, then IsLicensed. Only info that passes
                // both produces a result with a null error message.
                if (licenseInfo == null)
                {
                    return LicenseCheckResult.InvalidLicenseKey;
                }
                else if (licenseInfo.IsLicensed)
                {
                    return LicenseCheckResult.Expired;
                }

                // Here the expiry date is likewise converted at midnight, and the quantity is the
                // key's maximum user count.
                return new LicenseCheckResult(null, licenseInfo.ExpiryDate?.ToDateTime(TimeOnly.MinValue), licenseInfo.MaxUsers);
            }
            catch (Infralution.SHA1EncryptionNotSupportedException)
            {
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey license;
            // Only "license" and "trial" are acted on; any other value, including null, returns
            // without writing anything.
            switch (viewModel.LicenseType)
            {
                case "license":
                    // The client must send both a name and a key with this type; the ! operators
                    // only silence nullable warnings and add no check.
                    license = LicenseKey.Create(viewModel.LicenseName!, viewModel.LicenseKey!);
                    break;
                case "trial":
                    license = LicenseKey.Empty;
                    break;
                default:
                    return;
            }
            // The request's cancellation token is passed on, so an aborted request can cancel the
            // write.
            await _licenseWriter.UpdateLicenseAsync(license, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Request body for POST; LicenseType decides whether the name and key are read at all.
    /// </summary>
    public class LicensePostViewModel
    {
        public string? LicenseType { get; set; }

        public string? LicenseName { get; set; }

        public string? LicenseKey { get; set; }
    }

    /// <summary>
    /// Response for GET; a trial sets only LicenseType and Quantity, while a license assigns every
    /// property from the stored license.
    /// </summary>
    public class LicenseViewModel
    {
        public string? LicenseType { get; set; }

        public string? LicenseName { get; set; }

        public string? LicenseKey { get; set; }

        public DateTime? FreeUpgradeExpirationDate { get; set; }

        public int? Quantity { get; set; }

        public string? LicenseKeyHash { get; set; }
    }
}
