/// <summary>
/// Turns the license text in the global client settings into an ApiKeySettings value. Resolve reads
/// a global-scope settings snapshot, takes its licensing section and parses the license text into a
/// LicenseKey. For any key that is not Free, it asks LicenseDataProvider for details using the
/// key's two parts. A Free key returns the shared ApiKeySettings.rqv, while a missing key or
/// missing details returns null. Read and License only call Resolve, so nothing is cached and each
/// call re-reads the settings.
/// </summary>
internal class LicenseProvider2 {
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings settings;
    private readonly LicenseDataProvider licenseDataProvider;
    public LicenseProvider2(Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings settings, LicenseDataProvider licenseDataProvider) {
        this.settings = settings;
        this.licenseDataProvider = licenseDataProvider;
    }
    public ApiKeySettings Resolve() {
        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsDto clientSettings = Oblatix.ManicTime.Server.GlobalAppSettingsExtensions.GetClientSettings(settings.GetSnapshotForGlobalScope((System.Func<System.ValueTuple<Oblatix.ManicTime.Shared.AppSettings.IDynamicSettingsSource, System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>>[], System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>[]>)null, StateMaskHelper.ywt(0) != 0)).DeserializeGlobal();
        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsLicensingDto licensingOrNull;
        // Null settings give null licensing, which Parse treats as blank text, so Resolve returns
        // null.
        if ((clientSettings == null ? 0 : 1) == 0) {
            licensingOrNull = null;
        } else {
            licensingOrNull = clientSettings.Licensing;
        }
        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsLicensingDto licensing = licensingOrNull;
        cck.yol(licensing);
        LicenseKey key = LicenseKey.Parse((licensing == null ? 0 : 1) != 0 ? licensing.License : null);
        int hasKey;
        if (key == (LicenseKey)null) {
            hasKey = 0;
        } else {
            hasKey = 1;
        }
        if (hasKey == 0) {
            return null;
        }
        if (key.KeyType == LicenseKeyType.Free) {
            return ApiKeySettings.rqv;
        }
        // The lookup receives the trimmed parts; a null answer makes Resolve return null instead
        // of building settings without details.
        LicenseDetails details = licenseDataProvider.__n71394a12a41de5bfdcc1a7e6(key.FirstPart, key.SecondPart);
        int hasDetails;
        if (details == (LicenseDetails)null) {
            hasDetails = 0;
        } else {
            hasDetails = 1;
        }
        if (hasDetails == 0) {
            return null;
        }
        return new ApiKeySettings(key, details);
    }
    /// <summary>
    /// Other names of Resolve.
    /// </summary>
    public ApiKeySettings Read() {
        return Resolve();
    }
    public ApiKeySettings License {
        get {
            return Resolve();
        }
    }
}
