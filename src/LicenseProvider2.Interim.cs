// Interim, for the users issue only, while the licence issue is open: the members of LicenseProvider2
// and ApiKeySettings that UserService calls. Like the real Resolve, it ends at the hidden value it
// needs first. Delete this file (and its registration) when the licence issue lands.

internal class LicenseProvider2
{
    public ApiKeySettings Resolve() => StateMaskHelper.ywt(0) != 0 ? null! : null!;

    public ApiKeySettings Read() => Resolve();

    public ApiKeySettings License => Resolve();
}

internal sealed record ApiKeySettings(int ConcurrentSeats, ApiKeyLimits Limits);

internal sealed record ApiKeyLimits(int MaximumUsers);
