using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;

    private string? _apiKey;
    private readonly object _syncRoot = new();
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(
        GlobalAppSettings appSettings,
        ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    /// <summary>
    /// The settings key is read again only after a settings change marks it stale; otherwise the
    /// cached value is returned.
    /// </summary>
    public Task<string?> GetApiKeyHashAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var currentKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");

                // Logs only when the value actually changes, so repeated settings notifications
                // with the same key stay quiet.
                if (_apiKey != currentKey)
                {
                    _logger.LogInformation(string.IsNullOrEmpty(_apiKey) ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    /// <summary>
    /// Only flags the key as stale; the read happens lazily on the next request, under the same
    /// lock.
    /// </summary>
    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
