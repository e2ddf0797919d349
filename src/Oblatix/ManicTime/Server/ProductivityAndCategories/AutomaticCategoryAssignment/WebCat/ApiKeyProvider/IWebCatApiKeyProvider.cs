namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// The key that automatic category assignment sends; null when there is none.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyHashAsync();
}
