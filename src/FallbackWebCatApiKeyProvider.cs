using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class FallbackWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseProvider2 _licenseProvider;
    private readonly DocumentVersionTagProvider _versionTagProvider;
    /// <summary>
    /// A shared HashAlgorithm instance is not thread-safe, so concurrent calls must not overlap.
    /// </summary>
    private readonly HashAlgorithm _md5 = MD5.Create();

    public FallbackWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseProvider = serviceProvider.GetRequiredService<LicenseProvider2>();
        _versionTagProvider = serviceProvider.GetRequiredService<DocumentVersionTagProvider>();
    }

    /// <summary>
    /// Returns null when no licence resolves or it is disabled; a key of default kind falls back to
    /// the version tag.
    /// </summary>
    public async Task<string?> GetApiKeyHashAsync()
    {
        var settings = _licenseProvider.Resolve();
        if (settings == null || settings.State.IsDisabled)
        {
            return null;
        }

        if (settings.Key.Kind == default)
        {
            return await _versionTagProvider.GetVersionTagAsync();
        }

        // The raw licence key is sent as a Base64 MD5 digest, for example 24 characters for the
        // 16-byte hash.
        return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(settings.Key.Value)));
    }
}
