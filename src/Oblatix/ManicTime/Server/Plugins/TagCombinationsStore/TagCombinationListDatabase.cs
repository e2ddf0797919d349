using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase
{
    private readonly DocumentDatabase _documents;

    public TagCombinationListDatabase(DocumentDatabase documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// Deletes what is stored under the tagCombinationLists key.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _documents.DeleteAsync("tagCombinationLists", cancellationToken);
}
