using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionTagProvider
{
    private readonly DocumentDatabase _db;
    private string? _apiKey;
    private bool _isApiKeyLoaded;
    private string _salt;

    public DocumentVersionTagProvider(DocumentDatabase db)
    {
        _db = db;
        LoadSalt();
    }

    private void LoadSalt()
    {
        _salt = "AUTO_CATEGORY_WEB_CAT";
    }

    /// <summary>
    /// Computed once per instance, including a null result when no metadata exists; later database
    /// changes are not picked up.
    /// </summary>
    public async Task<string?> GetVersionTagAsync()
    {
        if (!_isApiKeyLoaded)
        {
            var metadatas = await _db.GetMetadataAsync("asset/AddWhereMacAddressSet", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);
            // The earliest update time among the metadata entries fixes the date, so it stays
            // stable as newer entries are added.
            var updatedUtcTime = metadatas.MinBy(s => s.UpdatedUtcTime)?.UpdatedUtcTime;

            var date = updatedUtcTime != null
                ? DateOnly.FromDateTime(updatedUtcTime.Value)
                : (DateOnly?)null;
            if (date == null)
            {
                _apiKey = null;
            }
            else
            {
                var dayNumber = date.Value.DayNumber;
                // DayNumber counts days from 0001-01-01; the four bytes follow machine endianness,
                // so the tag depends on it.
                var bytes = BitConverter.GetBytes(dayNumber);
                _apiKey = GenerateApiKey(bytes);
            }

            _isApiKeyLoaded = true;
        }

        return _apiKey;
    }

    private string GenerateApiKey(byte[] value)
    {
        using var macAlg = new HMACSHA256(Encoding.UTF8.GetBytes(_salt));
        var mac = macAlg.ComputeHash(value);
        // The tag is "payload.mac": the Base64 day bytes (8 characters for 4 bytes) and the Base64
        // HMAC-SHA256 (44 characters).
        return Convert.ToBase64String(value) + "." + Convert.ToBase64String(mac);
    }
}
