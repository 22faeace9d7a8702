using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Reads the key from global app settings on demand and re-reads it only after a settings change
/// has been signalled.
/// </summary>
public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private string _apiKey;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Starts true so the first call always loads the key from settings.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        // Kept so Dispose can end the subscription. Otherwise change notifications keep reaching
        // this instance.
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            // A change notification only sets the flag. The snapshot is read lazily, under the
            // same lock, on the next request.
            if (_refreshApiKey)
            {
                var oldApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
                // Logs only when the value actually changes, so repeated refreshes with the same
                // key stay quiet.
                if (_apiKey != oldApiKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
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

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            // Taking the lock orders this write with the read-and-clear in GetApiKeyAsync.
            _refreshApiKey = true;
        }
    }
}
