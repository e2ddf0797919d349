/*
 * Reports a server's license status. It first reloads the shared provider's static license state
 * from fixed settings, then parses the given key with that state, so the order of those two steps
 * matters. The parsed license name holds a three-character server prefix, an expiry date and, at
 * one specific length, a user count. A key that fails to parse or belongs to another server yields
 * null.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusService : LicenseDataProvider
{
    private readonly FileLicenseProvider _licenseProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly string _licenseSettings = LocalizedText.ywn(36601);

    public LicenseStatusService(FileLicenseProvider licenseProvider, GlobalAppSettings globalAppSettings)
    {
        _licenseProvider = licenseProvider;
        _globalAppSettings = globalAppSettings;
    }

    public override LicenseDetails GetLicenseStatus(string serverId, string licenseKey)
    {
        // Expiry is judged against this configured date, not against the current clock.
        var referenceDate = _globalAppSettings.GetSnapshot(null, false).Get<DateOnly>(LocalizedText.ywn(33292));

        var license = _licenseProvider.ReloadLicense(_licenseSettings, licenseKey);
        if (license == null)
        {
            return null;
        }

        var keyParts = new LicenseKeyParts(license.LicenseName);

        // The server id is transformed and left-padded to three characters so it can be compared
        // with the fixed-width prefix of the key.
        var isMatchingServer = keyParts.KeyPrefix == LicenseUtilities.wzz(serverId).PadLeft(3, (char)StateMaskHelper.ywt(21));
        if (!isMatchingServer)
        {
            return null;
        }

        // The first argument is true only when expiry falls strictly before the reference date, so
        // a key expiring on that day still counts as valid.
        return new LicenseDetails(
            keyParts.ExpiryDate < referenceDate,
            keyParts.ExpiryDate,
            keyParts.MaxUsers,
            LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class LicenseKeyParts
    {
        private readonly string _keyPrefix;
        private readonly DateOnly _expiryDate;
        private readonly int? _maxUsers;

        public string KeyPrefix
        {
            get { return _keyPrefix; }
        }

        public DateOnly ExpiryDate
        {
            get { return _expiryDate; }
        }

        public int? MaxUsers
        {
            get { return _maxUsers; }
        }

        public LicenseKeyParts(string licenseName)
        {
            // The name needs at least six characters, because Substring throws on shorter input.
            _keyPrefix = licenseName.Substring(0, 3);
            _expiryDate = new DateOnly(StateMaskHelper.ywt(22), 1, 1).AddDays(DecodeDays(licenseName.Substring(3, 3)));

            // Names of any other length carry no user count, and MaxUsers stays null for them.
            if (licenseName.Length != StateMaskHelper.ywt(23))
            {
                _maxUsers = null;
            }
            else
            {
                _maxUsers = DecodeUserCount(licenseName.Substring(StateMaskHelper.ywt(24), StateMaskHelper.ywt(19)));
            }
        }

        private static int DecodeDays(string text)
        {
            var bytes = CharByteDecoder.DecodeToBytes(text);
            var radix = StateMaskHelper.ywt(3);

            // Reads three digits, most significant first. With radix r, bytes 1, 2, 3 give r*r +
            // 2r + 3 days after the base date.
            return bytes[0] * radix * radix + bytes[1] * radix + bytes[2];
        }

        private static int DecodeUserCount(string text)
        {
            var bytes = CharByteDecoder.DecodeToBytes(text);
            var radix = StateMaskHelper.ywt(3);

            // Uses the same positional scheme with four digits, so bytes 0, 0, 1, 5 give r + 5.
            return bytes[0] * radix * radix * radix + bytes[1] * radix * radix + bytes[2] * radix + bytes[3];
        }
    }
}
