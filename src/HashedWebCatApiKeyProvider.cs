using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Returns null for a missing or invalid licence. Otherwise it returns a key derived from the
/// licence, or from stored data for trial licences.
/// </summary>
internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseLoader _licenseLoader;
    private readonly DocumentVersionHasher _documentVersionHasher;
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseLoader = serviceProvider.GetRequiredService<LicenseLoader>();
        _documentVersionHasher = serviceProvider.GetRequiredService<DocumentVersionHasher>();
    }

    public async Task<string> GetApiKeyAsync()
    {
        var licenseInfo = _licenseLoader.BuildLicense();
        if (licenseInfo == null || licenseInfo.Status.IsInvalid)
        {
            return null;
        }

        if (licenseInfo.License.Type != LicenseType.Trial)
        {
            // The key is the Base64 of the 16-byte MD5 of the server id, which is always 24
            // characters.
            return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseInfo.License.ServerId)));
        }

        // Trial licences have no server-based key, so the key comes from the database instead.
        return await _documentVersionHasher.GetDocumentVersionAsync();
    }
}
