/*
 * Carries the outcome of a license check: an error code string, plus the free upgrade expiry date
 * and user quantity that the controller fills in when it builds a result with no error message.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        /// <summary>
        /// These preset results carry only an error code and no date or quantity; Null has no error
        /// code either and is what an unauthorized check returns.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

        public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        public string? ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }
    }
}
