/// <summary>
/// How licence bytes are written as text.
/// </summary>
internal enum LicenseEncoding
{
    Base32,
    Base64
}

/// <summary>
/// Free is the default. Online is the Standard kind that Create and Parse make, so every such key
/// is checked before it is stored.
/// </summary>
internal enum LicenseKeyType
{
    Free,
    Standard,
    Online = Standard
}

/// <summary>
/// The details of a licence name and key, or null when they do not make a licence.
/// GetLicenseInfo, TryUpdateFrom and __n71394a12a41de5bfdcc1a7e6 are other names of
/// GetLicenseStatus.
/// </summary>
internal abstract class LicenseDataProvider
{
    public abstract LicenseDetails GetLicenseStatus(string serverId, string licenseKey);

    public LicenseDetails GetLicenseInfo(string licenseName, string licenseKey) => GetLicenseStatus(licenseName, licenseKey);

    public LicenseDetails TryUpdateFrom(string licenseName, string licenseKey) => GetLicenseStatus(licenseName, licenseKey);

    public LicenseDetails __n71394a12a41de5bfdcc1a7e6(string licenseName, string licenseKey) => GetLicenseStatus(licenseName, licenseKey);
}

/// <summary>
/// The licence key with its details. Key, State.IsDisabled and Limits.MaximumUsers are other names
/// of License, FreeUpgrade.IsLicensed and FreeUpgrade.MaxUsers; ConcurrentSeats is the user limit,
/// unlimited when there is none.
/// </summary>
internal record ApiKeySettings(LicenseKey License, LicenseDetails FreeUpgrade)
{
    /// <summary>
    /// The free settings.
    /// </summary>
    public static readonly ApiKeySettings rqv = new(LicenseKey.Empty, new LicenseDetails(false, null, null, null));

    public LicenseKey Key => License;

    public ApiKeyState State => new(FreeUpgrade.IsLicensed);

    public ApiKeyLimits Limits => new(FreeUpgrade.MaxUsers);

    public int ConcurrentSeats => FreeUpgrade.MaxUsers ?? int.MaxValue;
}

internal record ApiKeyState(bool IsDisabled);

internal record ApiKeyLimits(int? MaximumUsers);
